using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections;

/// <summary>
/// Opens the connection of a client session.
/// </summary>
internal interface IServerConnectionFactory
{
    Task<IServerConnection> OpenConnectionAsync(PrivobexAgentClientBase client, bool isolated, string? userName, SecureString? password, CancellationToken cancellationToken);
}
