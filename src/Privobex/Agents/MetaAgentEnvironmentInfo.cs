namespace Privobex.Agents;

/// <summary>
/// Basic environment information about an agent's machine.
/// </summary>
/// <param name="Platform">Operating system of the machine.</param>
/// <param name="Framework">Runtime the agent runs on.</param>
public sealed record MetaAgentEnvironmentInfo(PrivobexAgentPlatform Platform, PrivobexAgentFramework Framework);
