using System;
using System.IO;

namespace Privobex.Agents.Commands;

/// <summary>
/// A command on a file held open on the agent in <see cref="RemoteFileHost"/>, by its id.
/// </summary>
internal abstract class FileCommand<T> : AgentCommand<T>
{
    public Guid FileId { get; set; }

    protected sealed override void Serialize(Stream stream)
    {
        var writer = new BinaryWriter(stream);
        writer.Write(this.FileId.ToByteArray());
        this.Serialize(writer);
    }

    protected sealed override void Deserialize(Stream stream)
    {
        var reader = new BinaryReader(stream);
        this.FileId = new Guid(reader.ReadBytes(16));
        this.Deserialize(reader);
    }

    protected virtual void Serialize(BinaryWriter writer)
    {
    }

    protected virtual void Deserialize(BinaryReader reader)
    {
    }
}
