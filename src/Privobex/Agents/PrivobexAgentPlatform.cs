namespace Privobex.Agents;

/// <summary>
/// Operating system of an agent's machine.
/// </summary>
public enum PrivobexAgentPlatform
{
    Unknown = 0,
    Windows = 1,
    Linux = 2,
    MacOS = 3
}
