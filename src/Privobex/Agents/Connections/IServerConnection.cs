using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections;

/// <summary>
/// A client session's connection to an agent.
/// </summary>
internal interface IServerConnection : IDisposable
{
    /// <summary>
    /// Sends the command to the agent and returns its answer.
    /// </summary>
    Task<T> ExecuteCommandAsync<T>(AgentCommand<T> command, CancellationToken cancellationToken);
}
