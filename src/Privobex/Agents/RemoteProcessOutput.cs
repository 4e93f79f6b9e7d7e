using System.Collections.Generic;

namespace Privobex.Agents
{
    /// <summary>
    /// Defines the output from a remote process.
    /// </summary>
    [System.Serializable]
    public sealed class RemoteProcessOutput
    {
        /// <summary>
        /// Standard output and error share one list in arrival order; IsError tells them apart.
        /// </summary>
        private readonly List<RemoteProcessOutputLine> lines = new List<RemoteProcessOutputLine>();

        internal RemoteProcessOutput()
        {
        }

        /// <summary>
        /// Gets the lines of output that was written.
        /// </summary>
        public IReadOnlyList<RemoteProcessOutputLine> Lines => this.lines.AsReadOnly();
        /// <summary>
        /// Gets the exit code of the program.
        /// </summary>
        public int ExitCode { get; internal set; }
        internal void OnOutputDataReceived(object sender, ProcessDataReceivedEventArgs e)
        {
            this.lines.Add(new RemoteProcessOutputLine(false, e.Data));
        }
        internal void OnErrorDataReceived(object sender, ProcessDataReceivedEventArgs e)
        {
            this.lines.Add(new RemoteProcessOutputLine(true, e.Data));
        }
    }
}
