using System;

namespace Privobex.Agents;

/// <summary>
/// Thrown when a connection to an agent cannot be made, is refused or is lost.
/// </summary>
public sealed class AgentConnectionException : Exception
{
    internal AgentConnectionException(AgentConnectionError reason, string message, Exception? innerException = null)
        : base(message, innerException) => this.Reason = reason;

    /// <summary>
    /// Gets why the connection failed.
    /// </summary>
    public AgentConnectionError Reason { get; }
}
