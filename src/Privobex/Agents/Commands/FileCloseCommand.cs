using System.Threading.Tasks;

namespace Privobex.Agents.Commands;

/// <summary>
/// Closes a file held open on the agent.
/// </summary>
[AgentCommand(AgentCommandCode.FileClose)]
internal sealed class FileCloseCommand : FileCommand<object>
{
    public override async Task<object> GetResponseAsync()
    {
        await RemoteFileHost.CloseFile(this.FileId).ConfigureAwait(false);
        return null;
    }
}
