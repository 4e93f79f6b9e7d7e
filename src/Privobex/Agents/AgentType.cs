namespace Privobex.Agents;

/// <summary>
/// The kinds of agent a client can command.
/// </summary>
public enum AgentType
{
    MetaAgent = 0,
    HostedAgent = 1
}
