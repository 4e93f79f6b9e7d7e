using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents.Commands;

/// <summary>
/// Reads up to Length bytes at Offset of a file held open on the agent.
/// </summary>
[AgentCommand(AgentCommandCode.FileRead)]
internal sealed class FileReadCommand : FileCommand<byte[]>
{
    public long Offset { get; set; }
    public int Length { get; set; }

    public override Task<byte[]> GetResponseAsync() => RemoteFileHost.ReadFileAsync(this.FileId, this.Offset, this.Length);

    public override void SerializeResponse(Stream stream, byte[] result) => stream.Write(result);

    /// <summary>
    /// The answer has no length prefix. The data is every byte from the current position to the end
    /// of the stream, so the stream must be seekable and hold only this answer.
    /// </summary>
    public override byte[] DeserializeResponse(Stream stream) => new BinaryReader(stream).ReadBytes((int)(stream.Length - stream.Position));

    /// <summary>
    /// The layout is Offset as 8 bytes, then Length as 4 bytes, and Deserialize reads them in this
    /// order.
    /// </summary>
    protected override void Serialize(BinaryWriter writer)
    {
        writer.Write(this.Offset);
        writer.Write(this.Length);
    }

    protected override void Deserialize(BinaryReader reader)
    {
        this.Offset = reader.ReadInt64();
        this.Length = reader.ReadInt32();
    }
}
