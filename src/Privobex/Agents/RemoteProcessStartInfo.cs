/*
 * A serializable set of settings for running a process remotely; it holds data only and has no
 * logic.
 */
using System.Collections.Generic;

namespace Privobex.Agents
{
    /// <summary>
    /// Defines parameters for remote process execution.
    /// </summary>
    [System.Serializable]
    public sealed class RemoteProcessStartInfo
    {
        /// <summary>
        /// The property is get-only and starts empty, so callers add entries to this dictionary
        /// rather than replacing it.
        /// </summary>
        public IDictionary<string, string> EnvironmentVariables { get; } = new Dictionary<string, string>();
        public string Arguments { get; set; }
        public string FileName { get; set; }
        public string WorkingDirectory { get; set; }
        public string OutputFileName { get; set; }
        public bool RedirectStandardInput { get; set; }
    }
}
