using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Privobex.Diagnostics;

namespace Privobex.Agents.Tests;

/// <summary>
/// A pull server on a free loopback port that records what it saw, with a stand-in agent dialling it.
/// </summary>
internal sealed class TestPullServer(int port, X509Certificate certificate = null) : PrivobexPullAgentServer(IPAddress.Loopback, port)
{
    public int Port { get; } = port;
    public bool Refuse { get; init; }
    public ConcurrentQueue<IPullConnection> Received { get; } = new();
    public ConcurrentQueue<(PullAgentHostIdentifier Id, IPullConnection Connection)> Validated { get; } = new();
    public ConcurrentQueue<IPullConnection> Disconnected { get; } = new();
    public ConcurrentQueue<IMessage> Logged { get; } = new();
    /// <summary>
    /// Five seconds keeps tests that expect TimeoutException short.
    /// </summary>
    public override TimeSpan WaitForConnectionTimeout => TimeSpan.FromSeconds(5);

    public static TestPullServer Listen(X509Certificate certificate = null, bool refuse = false)
    {
        var server = new TestPullServer(AgentProcess.FreePort(), certificate) { Refuse = refuse };
        server.Start();
        return server;
    }

    /// <summary>
    /// The identifier is the UTF-8 bytes of the name, matching the --id that Dial passes.
    /// </summary>
    public static PullAgentHostIdentifier Id(string id) => new(Encoding.UTF8.GetBytes(id));

    /// <summary>
    /// Starts a stand-in agent that dials this server with the given ID.
    /// </summary>
    public AgentProcess Dial(string id, string directory, params string[] more) => AgentProcess.StartStandIn(["--dir", directory, "--connect", $"127.0.0.1:{this.Port}", "--id", id, .. more]);

    public override void Log(IMessage message) => this.Logged.Enqueue(message);

    /// <summary>
    /// The listener calls this before validation, which is why it is protected internal.
    /// </summary>
    protected internal override void OnConnectionReceived(IPullConnection connection) => this.Received.Enqueue(connection);

    protected override void OnDisconnected(IPullConnection connection) => this.Disconnected.Enqueue(connection);

    /// <summary>
    /// A null certificate makes the listener skip TLS.
    /// </summary>
    protected internal override X509Certificate GetCertificate() => certificate;

    protected override Task ValidateConnectionAsync(PullAgentHostIdentifier hostIdentifier, IPullConnection connection, CancellationToken cancellationToken)
    {
        this.Validated.Enqueue((hostIdentifier, connection));
        // Each attempt is recorded before throwing. The throw makes the listener refuse the
        // connection and log "agent refused".
        return this.Refuse ? throw new UnauthorizedAccessException("agent refused") : Task.CompletedTask;
    }
}
