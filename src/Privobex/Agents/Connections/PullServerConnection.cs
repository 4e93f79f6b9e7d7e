using System.IO;

namespace Privobex.Agents.Connections;

/// <summary>
/// The one connection a pull agent dialled in with; every session of that agent travels over it.
/// </summary>
internal sealed class PullServerConnection : StreamServerConnection, IPullConnection
{
    private readonly PrivobexPullAgentServer server;

    public PullServerConnection(Stream stream, PrivobexPullAgentServer server)
        : base(stream) => this.server = server;

    protected override void OnClosed() => this.server.HandleDisconnected(this);
}
