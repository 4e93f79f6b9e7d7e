using System;

namespace Privobex.Agents;

/// <summary>
/// A line written by a remote process.
/// </summary>
public sealed class ProcessDataReceivedEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ProcessDataReceivedEventArgs"/> class.
    /// </summary>
    public ProcessDataReceivedEventArgs(string data) => this.Data = data;

    /// <summary>
    /// Gets the line that was written.
    /// </summary>
    public string Data { get; }
}
