using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Commands;
using Privobex.Agents.Connections;
using Privobex.IO;

#nullable enable

namespace Privobex.Agents;

/// <summary>
/// Represents an agent client connected to the meta agent service.
/// </summary>
public sealed class MetaAgentClient : PrivobexAgentClientBase
{
    /// <summary>
    /// Initializes a new instance of the MetaAgentClient class.
    /// </summary>
    /// <param name="endpoint">The endpoint server is listening on.</param>
    public MetaAgentClient(AgentEndpoint endpoint)
        : base(AgentType.MetaAgent, endpoint, null, new PushConnectionFactory())
    {
    }

    /// <summary>
    /// Used by the pull server so commands travel over the agent's dialled-in connection instead of
    /// a new outbound one.
    /// </summary>
    internal MetaAgentClient(AgentEndpoint endpoint, PrivobexPullAgentServer pullServer)
        : base(AgentType.MetaAgent, endpoint, null, pullServer)
    {
    }

    /// <summary>
    /// Gets basic environment information about the target machine.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the work.</param>
    /// <returns>Task representing the operation.</returns>
    public async Task<MetaAgentEnvironmentInfo> GetEnvironmentInfoAsync(CancellationToken cancellationToken = default)
    {
        // A failed authentication is reported as an unknown platform and framework instead of an
        // error, so callers can still get a result.
        try
        {
            return await this.ExecuteCommandAsync(new GetMetaAgentEnvironmentInfoCommand(), cancellationToken).ConfigureAwait(false);
        }
        catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.FailedAuthentication)
        {
            return new MetaAgentEnvironmentInfo(PrivobexAgentPlatform.Unknown, PrivobexAgentFramework.Unknown);
        }
    }
    /// <summary>
    /// Updates the specified agent.
    /// </summary>
    /// <param name="agentType">Type of agent to return.</param>
    /// <param name="assemblyFileNames">File names to update.</param>
    /// <param name="updatedExtensionFileNames">Updated extension file names.</param>
    /// <param name="deletedExtensionNames">Names of assemblies for deleted extensions.</param>
    /// <returns>Result of the command execution.</returns>
    [Obsolete("Use the overload of this method that accepts instanceId instead.", true)]
    public Task UpdateAgentAsync(AgentType agentType, IEnumerable<string> assemblyFileNames, IEnumerable<string> updatedExtensionFileNames, IEnumerable<string> deletedExtensionNames)
    {
        return this.UpdateAgentAsync(agentType, assemblyFileNames, updatedExtensionFileNames, deletedExtensionNames, null);
    }
    /// <summary>
    /// Updates the specified agent.
    /// </summary>
    /// <param name="agentType">Type of agent to return.</param>
    /// <param name="assemblyFileNames">File names to update.</param>
    /// <param name="updatedExtensionFileNames">Updated extension file names.</param>
    /// <param name="deletedExtensionNames">Names of assemblies for deleted extensions.</param>
    /// <param name="instanceId">Agent instance ID.</param>
    /// <returns>Result of the command execution.</returns>
    public async Task UpdateAgentAsync(AgentType agentType, IEnumerable<string> assemblyFileNames, IEnumerable<string> updatedExtensionFileNames, IEnumerable<string> deletedExtensionNames, string? instanceId)
    {
        var assemblies = new List<UpdateAgentCommand.UpdateFile>();
        foreach (var assemblyFileName in assemblyFileNames)
        {
            // The source is disposed at the end of each pass; the compressed copy stays open
            // because the command still has to send it.
            using var sourceFileStream = File.OpenRead(assemblyFileName);
            var targetStream = new TemporaryStream();
            // leaveOpen is true so disposing the GZip stream flushes the compressed data without
            // closing targetStream.
            using (var gzipStream = new GZipStream(targetStream, CompressionMode.Compress, true))
            {
                await sourceFileStream.CopyToAsync(gzipStream).ConfigureAwait(false);
            }
            // Rewound so the command reads the compressed bytes from the start.
            targetStream.Position = 0;
            assemblies.Add(new UpdateAgentCommand.UpdateFile(Path.GetFileName(assemblyFileName), File.GetLastWriteTimeUtc(assemblyFileName), targetStream));
        }
        var extensions = new List<UpdateAgentCommand.UpdateFile>();
        foreach (var extensionFileName in updatedExtensionFileNames)
        {
            // Extension files are sent uncompressed, as an open stream the command now owns.
            extensions.Add(new UpdateAgentCommand.UpdateFile(Path.GetFileName(extensionFileName), File.GetLastWriteTimeUtc(extensionFileName), File.OpenRead(extensionFileName)));
        }
        foreach (var extensionAssemblyName in deletedExtensionNames)
        {
            // A null stream marks the extension as deleted; the current UTC time stands in for its
            // timestamp.
            extensions.Add(new UpdateAgentCommand.UpdateFile(extensionAssemblyName, DateTime.UtcNow, null));
        }

        await this.ExecuteCommandAsync(
            new UpdateAgentCommand
            {
                AgentType = agentType,
                InstanceId = instanceId,
                Assemblies = assemblies.ToArray(),
                Extensions = extensions.ToArray()
            }).ConfigureAwait(false);
    }
    /// <summary>
    /// Updates the specified agent.
    /// </summary>
    /// <param name="agentType">Type of agent to return.</param>
    /// <param name="hostedAgent">Hosted agent update package.</param>
    /// <param name="updatedExtensionFileNames">Updated extension file names.</param>
    /// <param name="deletedExtensionNames">Names of assemblies for deleted extensions.</param>
    /// <param name="instanceId">Agent instance ID.</param>
    /// <returns>Result of the command execution.</returns>
    public async Task UpdateAgentAsync(AgentType agentType, AgentUpdatePackage hostedAgent, IEnumerable<string> updatedExtensionFileNames, IEnumerable<string> deletedExtensionNames, string? instanceId)
    {
        // Unlike the file-name overload, this one checks its arguments before any file is opened.
        if (hostedAgent == null)
            throw new ArgumentNullException(nameof(hostedAgent));
        if (updatedExtensionFileNames == null)
            throw new ArgumentNullException(nameof(updatedExtensionFileNames));
        if (deletedExtensionNames == null)
            throw new ArgumentNullException(nameof(deletedExtensionNames));

        var assemblies = new List<UpdateAgentCommand.UpdateFile>();
        foreach (var file in hostedAgent.Files)
        {
            using var sourceFileStream = file.OpenRead();
            var targetStream = new TemporaryStream();
            // Fastest level keeps compression time down for large packages, at the cost of bigger
            // payloads.
            using (var gzipStream = new GZipStream(targetStream, CompressionLevel.Fastest, true))
            {
                await sourceFileStream.CopyToAsync(gzipStream).ConfigureAwait(false);
            }
            targetStream.Position = 0;
            assemblies.Add(new UpdateAgentCommand.UpdateFile(file.Name, file.LastWriteTimeUtc, targetStream));
        }

        var extensions = new List<UpdateAgentCommand.UpdateFile>();
        foreach (var extensionFileName in updatedExtensionFileNames)
        {
            extensions.Add(new UpdateAgentCommand.UpdateFile(Path.GetFileName(extensionFileName), File.GetLastWriteTimeUtc(extensionFileName), File.OpenRead(extensionFileName)));
        }
        foreach (var extensionAssemblyName in deletedExtensionNames)
        {
            // A null stream marks the extension as deleted.
            extensions.Add(new UpdateAgentCommand.UpdateFile(extensionAssemblyName, DateTime.UtcNow, null));
        }

        await this.ExecuteCommandAsync(
            new UpdateAgentCommand
            {
                AgentType = agentType,
                InstanceId = instanceId,
                Assemblies = assemblies.ToArray(),
                Extensions = extensions.ToArray()
            }).ConfigureAwait(false);
    }
}
