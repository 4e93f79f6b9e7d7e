using System;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents.Hosting;

/// <summary>
/// Carries the messages of a hosted agent process: each is an int32 length, then that many bytes.
/// </summary>
internal interface IAgentMessenger : IDisposable
{
    /// <summary>
    /// Returns the next message's bytes, an empty stream for an empty message, or null when the
    /// process is to end.
    /// </summary>
    Task<Stream> GetNextMessageAsync();
    /// <summary>
    /// Sends the stream as it is, its length prefix included.
    /// </summary>
    Task SendMessageAsync(Stream stream);
}
