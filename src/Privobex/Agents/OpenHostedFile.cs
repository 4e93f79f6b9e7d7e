using System;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// A file held open on the agent for a remote caller, read and written at given offsets.
/// </summary>
internal sealed class OpenHostedFile : IAsyncDisposable
{
    private readonly Stream stream;

    public OpenHostedFile(Stream stream) => this.stream = stream;

    public long Length => this.stream.Length;

    public static OpenHostedFile Open(string fileName, FileMode fileMode, FileAccess fileAccess, FileShare fileShare) => new(new FileStream(fileName, fileMode, fileAccess, fileShare));

    /// <summary>
    /// Reads up to <paramref name="length"/> bytes; fewer at the end of the file.
    /// </summary>
    public async Task<byte[]> ReadAsync(long offset, int length)
    {
        var data = new byte[Math.Clamp(this.stream.Length - offset, 0, length)];
        this.stream.Position = offset;
        await this.stream.ReadExactlyAsync(data).ConfigureAwait(false);
        return data;
    }

    public async Task WriteAsync(long offset, byte[] buffer, int index, int count)
    {
        this.stream.Position = offset;
        await this.stream.WriteAsync(buffer.AsMemory(index, count)).ConfigureAwait(false);
        await this.stream.FlushAsync().ConfigureAwait(false);
    }

    public void SetLength(long length) => this.stream.SetLength(length);

    public ValueTask DisposeAsync() => this.stream.DisposeAsync();
}
