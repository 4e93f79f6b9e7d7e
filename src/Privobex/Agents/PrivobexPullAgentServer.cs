using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Connections;
using Privobex.Diagnostics;

namespace Privobex.Agents;

/// <summary>
/// Listens for connections from pull agents.
/// </summary>
public abstract class PrivobexPullAgentServer : IDisposable, ILogSink, IServerConnectionFactory
{
    /// <summary>
    /// Keyed by agent identity, so at most one live connection per agent; every access is made
    /// under a lock on this dictionary.
    /// </summary>
    private readonly Dictionary<PullAgentHostIdentifier, PullServerConnection> openConnections = new();
    private readonly PrivobexAgentClientListener listener;
    private bool disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="PrivobexPullAgentServer"/> class.
    /// </summary>
    /// <param name="address">IP address of network interface to listen on.</param>
    /// <param name="port">The port to accept connections on.</param>
    protected PrivobexPullAgentServer(IPAddress address, int port) => this.listener = new PrivobexAgentClientListener(address, port, this);

    /// <summary>
    /// Gets how long to allow client's synchronization handshake to complete.
    /// </summary>
    public virtual TimeSpan HandshakeTimeout => TimeSpan.FromSeconds(30);
    /// <summary>
    /// Gets how many connections can complete their synchronization handshake at once.
    /// </summary>
    public virtual int MaxConcurrentHandshakes => 5;
    /// <summary>
    /// Gets how long to wait for an agent to connect when requested by the server.
    /// </summary>
    public virtual TimeSpan WaitForConnectionTimeout => TimeSpan.FromMinutes(1);

    /// <summary>
    /// Gets whether the listener is running.
    /// </summary>
    public bool IsStarted => this.listener.IsStarted;

    /// <summary>
    /// Logs a message.
    /// </summary>
    /// <param name="message">Message to log.</param>
    public abstract void Log(IMessage message);
    /// <summary>
    /// Gets the TLS certificate to use when establishing an encrypted connection.
    /// </summary>
    /// <returns>Certificate to use.</returns>
    protected internal abstract X509Certificate? GetCertificate();
    /// <summary>
    /// Validates that a connected pull agent should be allowed to connect and operate.
    /// </summary>
    /// <param name="hostIdentifier">Identifier of the agent.</param>
    /// <param name="connection">Agent's connection.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the work.</param>
    /// <returns>Task representing the operation.</returns>
    protected abstract Task ValidateConnectionAsync(PullAgentHostIdentifier hostIdentifier, IPullConnection connection, CancellationToken cancellationToken);

    /// <summary>
    /// Starts listening for connections.
    /// </summary>
    public void Start() => this.listener.Start();

    /// <summary>
    /// Releases the resources used by this instance.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Connects to an agent designed to be compatible with the rest of the Agent Component API.
    /// </summary>
    /// <param name="agentType">Type of agent to return.</param>
    /// <param name="identifier">Identifier of the agent to connect to.</param>
    /// <returns>Privobex agent client.</returns>
    public PrivobexAgentClient GetAgent(AgentType agentType, PullAgentHostIdentifier identifier)
    {
        if (identifier == null)
            throw new ArgumentNullException(nameof(identifier));
        if (agentType == AgentType.MetaAgent)
            throw new ArgumentException("Use the GetMetaAgent method to connect to the meta agent.");
        // Pull clients carry no real address; the endpoint only holds the agent's unique key,
        // which OpenConnectionAsync later turns back into an identifier to find the dialled-in
        // connection.
        return new PrivobexAgentClient(agentType, new AgentEndpoint("<pull>", IPEndPoint.MaxPort, null, identifier.UniqueKey), this);
    }

    /// <summary>
    /// Connects to the meta agent on the specified agent.
    /// </summary>
    /// <param name="identifier">Identifier of the agent to connect to.</param>
    /// <returns>Meta agent client.</returns>
    public MetaAgentClient GetMetaAgent(PullAgentHostIdentifier identifier)
    {
        if (identifier == null)
            throw new ArgumentNullException(nameof(identifier));
        return new MetaAgentClient(new AgentEndpoint("<pull>", IPEndPoint.MaxPort, null, identifier.UniqueKey), this);
    }

    /// <summary>
    /// Releases the unmanaged resources used by this instance and optionally disposes of the managed resources.
    /// </summary>
    /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected virtual void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                this.listener.Dispose();
            }

            this.disposed = true;
        }
    }
    /// <summary>
    /// Called when a connection is received.
    /// </summary>
    /// <param name="connection">Agent connection.</param>
    protected internal virtual void OnConnectionReceived(IPullConnection connection)
    {
    }
    /// <summary>
    /// Called when an agent disconnects.
    /// </summary>
    /// <param name="connection">Agent connection.</param>
    protected virtual void OnDisconnected(IPullConnection connection)
    {
    }

    internal async Task ConnectionEstablishedAsync(PullAgentHostIdentifier hostIdentifier, PullServerConnection connection, CancellationToken cancellationToken)
    {
        // Validation runs before registration, so a connection rejected by ValidateConnectionAsync
        // never becomes reachable through WaitForConnectionAsync.
        await this.ValidateConnectionAsync(hostIdentifier, connection, cancellationToken).ConfigureAwait(false);
        // An agent's new connection replaces its old one; HandleDisconnected removes by instance,
        // so the old connection's end leaves the new one registered.
        lock (this.openConnections)
            this.openConnections[hostIdentifier] = connection;
    }
    internal void HandleDisconnected(PullServerConnection connection)
    {
        // A throwing override must not stop the connection from being removed below, so its
        // exceptions are swallowed.
        try
        { 
            this.OnDisconnected(connection);
        }
        catch
        {
        }

        lock (this.openConnections)
        {
            PullAgentHostIdentifier? keyToRemove = null;
            // Removal goes by connection instance, not by key, so a stale disconnect cannot drop a
            // newer connection registered under the same agent.
            foreach (var kvp in this.openConnections)
            {
                if (kvp.Value == connection)
                {
                    keyToRemove = kvp.Key;
                    break;
                }
            }
            if (keyToRemove != null)
                this.openConnections.Remove(keyToRemove);
        }
    }

    async Task<IServerConnection> IServerConnectionFactory.OpenConnectionAsync(PrivobexAgentClientBase client, bool isolated, string? userName, SecureString? password, CancellationToken cancellationToken)
    {
        // Only clients built by GetAgent or GetMetaAgent reach here, and those always set
        // UniqueKey, hence the null-forgiving operator.
        var id = new PullAgentHostIdentifier(client.Endpoint.UniqueKey!);
        var connection = await this.WaitForConnectionAsync(id, cancellationToken).ConfigureAwait(false);

        // Each client session gets its own virtual connection over the agent's single physical
        // connection.
        var sessionConnection = new VirtualPullServerConnection(connection);
        await sessionConnection.InitializeSessionAsync(client, isolated, userName, password, cancellationToken).ConfigureAwait(false);

        return sessionConnection;
    }

    private async ValueTask<PullServerConnection> WaitForConnectionAsync(PullAgentHostIdentifier id, CancellationToken cancellationToken)
    {
        // Fast path: if the agent is already connected, no delay is taken.
        lock (this.openConnections)
        {
            if (this.openConnections.TryGetValue(id, out var connection))
                return connection;
        }

        var sw = Stopwatch.StartNew();
        // Polls every 250 ms until the timeout; with the default one minute that is about 240
        // checks. Cancellation surfaces from Task.Delay as an exception rather than as a timeout.
        while (sw.Elapsed < this.WaitForConnectionTimeout)
        {
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            lock (this.openConnections)
            {
                if (this.openConnections.TryGetValue(id, out var connection))
                    return connection;
            }
        }

        // Reached only when the agent has not registered before WaitForConnectionTimeout elapsed.
        throw new TimeoutException("Agent did not connect within the configured timeout period.");
    }
}
