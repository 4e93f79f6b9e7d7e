using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections;

/// <summary>
/// Frames messages on a stream to an agent and completes each waiting caller through its
/// <see cref="PendingRequestMessage"/>, by request id, in whatever order the answers come.
/// </summary>
internal class StreamServerConnection : IServerConnection
{
    private readonly Stream stream;
    private readonly ConcurrentDictionary<Guid, PendingRequestMessage> pendingRequests = new();
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private volatile bool closed;

    public StreamServerConnection(Stream stream) => this.stream = stream;

    /// <summary>
    /// Reads one message: its int32 length, then that many bytes; null when the stream ends or the
    /// length is negative.
    /// </summary>
    public static async Task<byte[]?> ReadMessageAsync(Stream stream, CancellationToken cancellationToken)
    {
        var length = new byte[4];
        if (await stream.ReadAtLeastAsync(length, 4, false, cancellationToken).ConfigureAwait(false) < 4 || BitConverter.ToInt32(length) < 0)
            return null;

        var message = new byte[BitConverter.ToInt32(length)];
        await stream.ReadExactlyAsync(message, cancellationToken).ConfigureAwait(false);
        return message;
    }

    /// <summary>
    /// Writes one message: its int32 length, then its bytes.
    /// </summary>
    public static async Task WriteMessageAsync(Stream stream, byte[] message, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(BitConverter.GetBytes(message.Length), cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(message, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts reading the agent's answers.
    /// </summary>
    public void Start() => _ = Task.Run(this.ReceiveAnswersAsync);

    public async Task<T> ExecuteCommandAsync<T>(AgentCommand<T> command, CancellationToken cancellationToken)
    {
        var request = new PendingRequestMessage(Guid.NewGuid(), command);
        using var message = new MemoryStream();
        message.Write(request.Id.ToByteArray());
        command.WriteRequest(message);

        await this.sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            this.pendingRequests[request.Id] = request;
            if (this.closed)
                throw new IOException("The connection is closed.");
            await WriteMessageAsync(this.stream, message.ToArray(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            this.pendingRequests.TryRemove(request.Id, out _);
            throw new AgentConnectionException(AgentConnectionError.ConnectionLost, "The connection to the agent was lost: " + ex.Message, ex);
        }
        finally
        {
            this.sendLock.Release();
        }

        using (cancellationToken.Register(() => this.Fail(request.Id, new OperationCanceledException(cancellationToken))))
            return (T)await request.CompletionSource.Task.ConfigureAwait(false);
    }

    public void Dispose() => this.stream.Dispose();

    /// <summary>
    /// Called once the connection has ended and every waiting caller has failed.
    /// </summary>
    protected virtual void OnClosed()
    {
    }

    private async Task ReceiveAnswersAsync()
    {
        try
        {
            // An answer is the request's id, a status byte (0 done, 1 failed), then the command's
            // response or the agent's error message.
            while (await ReadMessageAsync(this.stream, CancellationToken.None).ConfigureAwait(false) is { } message)
            {
                if (message.Length < 17 || !this.pendingRequests.TryRemove(new Guid(message.AsSpan(0, 16)), out var request))
                    continue;

                try
                {
                    using var response = new MemoryStream(message, 17, message.Length - 17);
                    if (message[16] == 0)
                        request.CompletionSource.TrySetResult(request.RequestCommand.ReadResponse(response));
                    else
                        request.CompletionSource.TrySetException(new InvalidOperationException(new BinaryReader(response, PrivobexLib.UTF8Encoding).ReadString()));
                }
                catch (Exception ex)
                {
                    request.CompletionSource.TrySetException(ex);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
        finally
        {
            this.closed = true;
            await this.sendLock.WaitAsync().ConfigureAwait(false);
            this.sendLock.Release();
            foreach (var id in this.pendingRequests.Keys)
                this.Fail(id, new AgentConnectionException(AgentConnectionError.ConnectionLost, "The connection to the agent was closed."));
            this.OnClosed();
        }
    }

    private void Fail(Guid id, Exception exception)
    {
        if (this.pendingRequests.TryRemove(id, out var request))
            request.CompletionSource.TrySetException(exception);
    }
}
