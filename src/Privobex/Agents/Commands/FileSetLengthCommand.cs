using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents.Commands;

/// <summary>
/// Sets the length of a file held open on the agent.
/// </summary>
[AgentCommand(AgentCommandCode.FileSetLength)]
internal sealed class FileSetLengthCommand : FileCommand<object>
{
    public long Length { get; set; }

    public override Task<object> GetResponseAsync()
    {
        RemoteFileHost.SetFileLength(this.FileId, this.Length);
        return Task.FromResult<object>(null);
    }

    protected override void Serialize(BinaryWriter writer) => writer.Write(this.Length);

    protected override void Deserialize(BinaryReader reader) => this.Length = reader.ReadInt64();
}
