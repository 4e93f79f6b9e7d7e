using System;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents.Commands;

/// <summary>
/// Writes Data at Offset of a file held open on the agent.
/// </summary>
[AgentCommand(AgentCommandCode.FileWrite)]
internal sealed class FileWriteCommand : FileCommand<object>
{
    public long Offset { get; set; }
    public ArraySegment<byte> Data { get; set; }

    public override async Task<object> GetResponseAsync()
    {
        await RemoteFileHost.WriteFileAsync(this.FileId, this.Offset, this.Data).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// The layout is Offset as 8 bytes, the byte count as 4 bytes, and then the bytes themselves.
    /// Deserialize reads them back in this order.
    /// </summary>
    protected override void Serialize(BinaryWriter writer)
    {
        writer.Write(this.Offset);
        writer.Write(this.Data.Count);
        writer.Write(this.Data.AsSpan());
    }

    protected override void Deserialize(BinaryReader reader)
    {
        this.Offset = reader.ReadInt64();
        // The count comes first, and then that many bytes are read into a new array that the
        // segment covers whole.
        this.Data = reader.ReadBytes(reader.ReadInt32());
    }
}
