using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.Agents.Connections;

/// <summary>
/// Accepts the connections of pull agents for a <see cref="PrivobexPullAgentServer"/>: runs TLS when
/// the server has a certificate, reads the agent's unique key and hands the connection on.
/// </summary>
internal sealed class PrivobexAgentClientListener : IDisposable
{
    private readonly TcpListener listener;
    private readonly PrivobexPullAgentServer server;
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// This stays null until Start, and IsStarted relies on that.
    /// </summary>
    private SemaphoreSlim? handshakes;

    public PrivobexAgentClientListener(IPAddress address, int port, PrivobexPullAgentServer server)
    {
        this.listener = new TcpListener(address, port);
        this.server = server;
    }

    public bool IsStarted => this.handshakes != null && !this.stopping.IsCancellationRequested;

    public void Start()
    {
        this.listener.Start();
        // At most MaxConcurrentHandshakes connections are negotiated at once, and further accepted
        // sockets wait for a slot.
        this.handshakes = new SemaphoreSlim(this.server.MaxConcurrentHandshakes);
        _ = Task.Run(this.AcceptAsync);
    }

    public void Dispose()
    {
        // Stop makes a pending accept throw, and the loop ends on that exception. Cancelling also
        // frees handshakes waiting for a slot.
        this.stopping.Cancel();
        this.listener.Stop();
    }

    private async Task AcceptAsync()
    {
        while (!this.stopping.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await this.listener.AcceptSocketAsync(this.stopping.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            // The handshake is not awaited, so one slow agent does not hold up accepting the next.
            _ = this.HandshakeAsync(socket);
        }
    }

    private async Task HandshakeAsync(Socket socket)
    {
        // The stream owns the socket, so disposing the stream closes the connection.
        Stream stream = new NetworkStream(socket, true);
        try
        {
            // Only stopping cancels this wait. The handshake timeout starts once a slot is held.
            await this.handshakes.WaitAsync(this.stopping.Token).ConfigureAwait(false);
            try
            {
                // One timeout covers TLS, the key read and validation together. It also fires when
                // the listener stops.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(this.stopping.Token);
                timeout.CancelAfter(this.server.HandshakeTimeout);

                var certificate = this.server.GetCertificate();
                if (certificate != null)
                {
                    var sslStream = new SslStream(stream);
                    // The stream is swapped before authenticating, so a failure disposes the
                    // SslStream and the socket with it.
                    stream = sslStream;
                    await sslStream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, timeout.Token).ConfigureAwait(false);
                }

                var uniqueKey = await StreamServerConnection.ReadMessageAsync(stream, timeout.Token).ConfigureAwait(false)
                    ?? throw new IOException("The agent closed the connection before it sent its key.");

                // The connection is reported before it is validated, and it is started only after
                // ConnectionEstablishedAsync succeeds.
                var connection = new PullServerConnection(stream, this.server);
                this.server.OnConnectionReceived(connection);
                await this.server.ConnectionEstablishedAsync(new PullAgentHostIdentifier(uniqueKey), connection, timeout.Token).ConfigureAwait(false);
                connection.Start();
            }
            finally
            {
                // This is released in finally so that failed handshakes never keep a slot.
                this.handshakes.Release();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a timeout, a TLS error or a refusal from validation, is
            // logged as a warning and closes the connection.
            this.server.Log(new LogMessageEventArgs(MessageLevel.Warning, $"Connection from {socket.RemoteEndPoint} refused: {ex.Message}"));
            stream.Dispose();
        }
    }
}
