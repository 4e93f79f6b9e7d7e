namespace Privobex.Agents;

/// <summary>
/// Why a connection to an agent failed.
/// </summary>
public enum AgentConnectionError
{
    FailedAuthentication = 1,
    ConnectionFailed = 2,
    ConnectionLost = 3
}
