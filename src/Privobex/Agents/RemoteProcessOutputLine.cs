using System;

namespace Privobex.Agents
{
    /// <summary>
    /// Defines a line of output from a remote process.
    /// </summary>
    [Serializable]
    public readonly struct RemoteProcessOutputLine : IEquatable<RemoteProcessOutputLine>
    {
        internal RemoteProcessOutputLine(bool isError, string line)
        {
            this.IsError = isError;
            this.Line = line;
        }

        /// <summary>
        /// Gets a value indicating whether is error output.
        /// </summary>
        public bool IsError { get; }
        /// <summary>
        /// Gets the text of the output line.
        /// </summary>
        public string Line { get; }

        /// <summary>
        /// A null Line prints "(null)" whether or not it is error output.
        /// </summary>
        public override string ToString() => this.Line != null ? (this.IsError ? "ERR: " : "OUT: ") + this.Line : "(null)";
        public override bool Equals(object obj) => obj is RemoteProcessOutputLine line && this.Equals(line);
        /// <summary>
        /// String == compares ordinally, and two null lines are equal.
        /// </summary>
        public bool Equals(RemoteProcessOutputLine other) => this.IsError == other.IsError && this.Line == other.Line;
        /// <summary>
        /// Only Line feeds the hash, so lines differing only in IsError collide. This is allowed,
        /// because equal values still hash alike.
        /// </summary>
        public override int GetHashCode() => this.Line?.GetHashCode() ?? 0;

        public static bool operator ==(RemoteProcessOutputLine line1, RemoteProcessOutputLine line2) => line1.Equals(line2);
        public static bool operator !=(RemoteProcessOutputLine line1, RemoteProcessOutputLine line2) => !(line1 == line2);
    }
}
