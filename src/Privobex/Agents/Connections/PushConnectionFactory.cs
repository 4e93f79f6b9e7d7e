using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections;

/// <summary>
/// Dials the agent at the endpoint's host and port and presents the endpoint's key.
/// </summary>
internal sealed class PushConnectionFactory : IServerConnectionFactory
{
    public async Task<IServerConnection> OpenConnectionAsync(PrivobexAgentClientBase client, bool isolated, string? userName, SecureString? password, CancellationToken cancellationToken)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await socket.ConnectAsync(client.Endpoint.Host, client.Endpoint.Port, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException ex)
        {
            socket.Dispose();
            throw new AgentConnectionException(AgentConnectionError.ConnectionFailed, $"Cannot connect to the agent at {client.Endpoint.Host}:{client.Endpoint.Port}: {ex.Message}", ex);
        }

        var stream = new NetworkStream(socket, true);
        // The agent answers the key with one byte, 1 when it accepts it; it closes when it refuses.
        await StreamServerConnection.WriteMessageAsync(stream, PrivobexLib.UTF8Encoding.GetBytes(client.Endpoint.Key ?? string.Empty), cancellationToken).ConfigureAwait(false);
        var answer = new byte[1];
        if (await stream.ReadAtLeastAsync(answer, 1, false, cancellationToken).ConfigureAwait(false) == 0 || answer[0] != 1)
        {
            stream.Dispose();
            throw new AgentConnectionException(AgentConnectionError.FailedAuthentication, "The agent refused the key.");
        }

        var connection = new StreamServerConnection(stream);
        connection.Start();
        return connection;
    }
}
