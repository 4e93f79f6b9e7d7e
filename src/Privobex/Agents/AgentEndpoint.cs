namespace Privobex.Agents;

/// <summary>
/// Where an agent is reached: its host and port with the key it accepts (push), or the unique key
/// it dialled in with (pull).
/// </summary>
/// <param name="Host">Host name or address of the agent.</param>
/// <param name="Port">Port the agent listens on.</param>
/// <param name="Key">Key the agent accepts; null for none.</param>
/// <param name="UniqueKey">Unique key of a pull agent; null for a push agent.</param>
public sealed record AgentEndpoint(string Host, int Port, string? Key, byte[]? UniqueKey);
