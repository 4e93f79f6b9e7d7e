namespace Privobex.Agents;

/// <summary>
/// Runtime an agent runs on.
/// </summary>
public enum PrivobexAgentFramework
{
    Unknown = 0,
    DotNetFramework = 1,
    DotNet = 2
}
