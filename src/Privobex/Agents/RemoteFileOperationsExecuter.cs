using System;
using System.IO;

namespace Privobex.Agents;

/// <summary>
/// Runs file operations on an agent.
/// </summary>
public abstract class RemoteFileOperationsExecuter
{
    private protected readonly RemoteMethodInvoker remoteMethod;

    private protected RemoteFileOperationsExecuter(PrivobexAgentClient agentClient) => this.remoteMethod = new RemoteMethodInvoker(agentClient);

    /// <summary>
    /// Gets the directory separator of the agent's file system.
    /// </summary>
    public virtual char DirectorySeparator => Path.DirectorySeparatorChar;
    /// <summary>
    /// Gets the line ending of the agent's text files.
    /// </summary>
    public virtual string NewLine => Environment.NewLine;
}
