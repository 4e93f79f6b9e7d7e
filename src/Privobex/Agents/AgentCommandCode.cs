namespace Privobex.Agents;

/// <summary>
/// Wire codes of the agent commands.
/// </summary>
internal enum AgentCommandCode
{
    GetTempPath = 1,
    GetMetaAgentEnvironmentInfo = 2,
    UpdateAgent = 3,
    FileRead = 4,
    FileWrite = 5,
    FileSetLength = 6,
    FileClose = 7,
    RemoteMethod = 8
}
