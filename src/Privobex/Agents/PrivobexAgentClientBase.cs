using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Connections;

namespace Privobex.Agents;

/// <summary>
/// Base of the clients that command an agent. The connection is opened on the first command and
/// kept for the later ones.
/// </summary>
public abstract class PrivobexAgentClientBase : IDisposable
{
    private readonly NetworkCredential? credentials;
    private readonly IServerConnectionFactory connectionFactory;
    private readonly SemaphoreSlim connectionLock = new(1, 1);
    private IServerConnection? connection;

    private protected PrivobexAgentClientBase(AgentType agentType, AgentEndpoint endpoint, NetworkCredential? credentials, IServerConnectionFactory connectionFactory)
    {
        this.AgentType = agentType;
        this.Endpoint = endpoint;
        this.credentials = credentials;
        this.connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Gets the type of agent this client commands.
    /// </summary>
    public AgentType AgentType { get; }
    /// <summary>
    /// Gets the endpoint of the agent.
    /// </summary>
    public AgentEndpoint Endpoint { get; }

    /// <summary>
    /// Closes the connection to the agent.
    /// </summary>
    public void Dispose() => this.connection?.Dispose();

    internal async Task<T> ExecuteCommandAsync<T>(AgentCommand<T> command, CancellationToken cancellationToken = default)
    {
        await this.connectionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            this.connection ??= await this.connectionFactory.OpenConnectionAsync(this, false, this.credentials?.UserName, this.credentials?.SecurePassword, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            this.connectionLock.Release();
        }

        return await this.connection.ExecuteCommandAsync(command, cancellationToken).ConfigureAwait(false);
    }
}
