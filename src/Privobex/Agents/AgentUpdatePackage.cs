using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Privobex.Agents;

/// <summary>
/// The files of a hosted agent build, sent to an agent by <see cref="MetaAgentClient"/>.
/// </summary>
public sealed class AgentUpdatePackage
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AgentUpdatePackage"/> class.
    /// </summary>
    /// <param name="fileNames">Files of the build.</param>
    public AgentUpdatePackage(IEnumerable<string> fileNames) => this.Files = fileNames.Select(f => new FileInfo(f)).ToArray();

    /// <summary>
    /// Gets the files of the build.
    /// </summary>
    public IReadOnlyList<FileInfo> Files { get; }
}
