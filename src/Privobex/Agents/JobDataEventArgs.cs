using System;

namespace Privobex.Agents;

/// <summary>
/// A frame of data posted by a remote job.
/// </summary>
public sealed class JobDataEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="JobDataEventArgs"/> class.
    /// </summary>
    public JobDataEventArgs(byte[] data) => this.Data = data;

    /// <summary>
    /// Gets the posted frame.
    /// </summary>
    public byte[] Data { get; }
}
