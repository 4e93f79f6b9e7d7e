using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Commands;

/// <summary>
/// Writes an agent's files under <c>agentDirectory/AgentType[/InstanceId]</c> on the agent: the
/// assemblies, sent gzip-compressed, and the extensions in Extensions/, where a file without data
/// marks an extension to delete.
/// </summary>
[AgentCommand(AgentCommandCode.UpdateAgent)]
internal sealed class UpdateAgentCommand : AgentCommand<object>
{
    public AgentType AgentType { get; set; }
    public string? InstanceId { get; set; }
    public UpdateFile[] Assemblies { get; set; }
    public UpdateFile[] Extensions { get; set; }

    public override async Task<object> GetResponseAsync()
    {
        // With no InstanceId the empty part drops out, so the files go straight into
        // agentDirectory/AgentType, for example "HostedAgent" rather than "HostedAgent/inst1".
        var directory = Path.Combine(HostedAgentProcess.AgentDirectory, this.AgentType.ToString(), this.InstanceId ?? string.Empty);
        // This also creates the agent's own directory and its parents, and it does nothing if they
        // already exist.
        var extensionsDirectory = Directory.CreateDirectory(Path.Combine(directory, "Extensions")).FullName;
        foreach (var assembly in this.Assemblies)
        {
            // Assemblies are inflated while they are written, and extensions are written as sent.
            // Disposing the GZipStream also disposes assembly.Data.
            using var data = new GZipStream(assembly.Data, CompressionMode.Decompress);
            await WriteFileAsync(Path.Combine(directory, assembly.Name), data, assembly.LastWriteTimeUtc).ConfigureAwait(false);
        }

        foreach (var extension in this.Extensions)
        {
            var path = Path.Combine(extensionsDirectory, extension.Name);
            // File.Delete does not fail when the extension is already absent.
            if (extension.Data == null)
                File.Delete(path);
            else
                await WriteFileAsync(path, extension.Data, extension.LastWriteTimeUtc).ConfigureAwait(false);
        }

        return null;
    }

    /// <summary>
    /// The layout is AgentType as an int, InstanceId as a string (empty for null), then assemblies
    /// followed by extensions. Each list is a count, and each file is its name, its ticks, a
    /// has-data flag and, if the flag is set, an int length and the bytes.
    /// </summary>
    protected override void Serialize(Stream stream)
    {
        var writer = new BinaryWriter(stream, PrivobexLib.UTF8Encoding);
        writer.Write((int)this.AgentType);
        writer.Write(this.InstanceId ?? string.Empty);
        foreach (var files in new[] { this.Assemblies, this.Extensions })
        {
            writer.Write(files.Length);
            foreach (var file in files)
            {
                writer.Write(file.Name);
                writer.Write(file.LastWriteTimeUtc.Ticks);
                writer.Write(file.Data != null);
                if (file.Data != null)
                {
                    // Data is buffered first because its length must be written before its bytes.
                    // Each Data stream is consumed and disposed here.
                    using var data = new MemoryStream();
                    using (file.Data)
                        file.Data.CopyTo(data);
                    writer.Write((int)data.Length);
                    data.WriteTo(stream);
                }
            }
        }
    }

    protected override void Deserialize(Stream stream)
    {
        var reader = new BinaryReader(stream, PrivobexLib.UTF8Encoding);
        this.AgentType = (AgentType)reader.ReadInt32();
        // An empty string reads back as null, so null and empty InstanceId look the same on the
        // wire.
        this.InstanceId = reader.ReadString() is { Length: > 0 } instanceId ? instanceId : null;
        this.Assemblies = ReadFiles(reader);
        this.Extensions = ReadFiles(reader);
    }

    private static UpdateFile[] ReadFiles(BinaryReader reader)
    {
        var files = new UpdateFile[reader.ReadInt32()];
        for (int i = 0; i < files.Length; i++)
        {
            var name = reader.ReadString();
            // Ticks are restored with the Utc kind to match LastWriteTimeUtc.
            var lastWriteTimeUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            files[i] = new UpdateFile(name, lastWriteTimeUtc, reader.ReadBoolean() ? new MemoryStream(reader.ReadBytes(reader.ReadInt32())) : null);
        }

        return files;
    }

    /// <summary>
    /// File.Create truncates an existing file. The time is set only after the file is closed, so
    /// the writes cannot overwrite it.
    /// </summary>
    private static async Task WriteFileAsync(string path, Stream data, DateTime lastWriteTimeUtc)
    {
        using (var file = File.Create(path))
            await data.CopyToAsync(file).ConfigureAwait(false);
        File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
    }

    /// <summary>
    /// A file to write on the agent; a null Data marks an extension to delete.
    /// </summary>
    public sealed class UpdateFile
    {
        public UpdateFile(string name, DateTime lastWriteTimeUtc, Stream? data)
        {
            this.Name = name;
            this.LastWriteTimeUtc = lastWriteTimeUtc;
            this.Data = data;
        }

        public string Name { get; }
        public DateTime LastWriteTimeUtc { get; }
        public Stream? Data { get; }
    }
}
