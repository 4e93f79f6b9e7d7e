using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections;

/// <summary>
/// One client session over a pull agent's connection.
/// </summary>
internal sealed class VirtualPullServerConnection : IServerConnection
{
    private readonly PullServerConnection connection;

    public VirtualPullServerConnection(PullServerConnection connection) => this.connection = connection;

    /// <summary>
    /// The agent's one hosted process serves every session of its connection, so a session has
    /// nothing to exchange before its first command.
    /// </summary>
    public Task InitializeSessionAsync(PrivobexAgentClientBase client, bool isolated, string? userName, SecureString? password, CancellationToken cancellationToken) => PrivobexLib.NullTask;

    public Task<T> ExecuteCommandAsync<T>(AgentCommand<T> command, CancellationToken cancellationToken) => this.connection.ExecuteCommandAsync(command, cancellationToken);

    /// <summary>
    /// Ending a session leaves the agent's connection open for the others.
    /// </summary>
    public void Dispose()
    {
    }
}
