namespace Privobex.Agents.Tests;

public class UpdateTests
{
    [Fact]
    public async Task FileNameOverloadWritesTheAgentsFiles()
    {
        var (agentDirectory, files) = (AgentProcess.NewDirectory(), AgentProcess.NewDirectory());
        // The target path is the agent type's name, then the instance id.
        var target = Path.Combine(agentDirectory, "HostedAgent", "inst1");
        Directory.CreateDirectory(Path.Combine(target, "Extensions"));
        // This extension exists beforehand and must be deleted by the update.
        File.WriteAllText(Path.Combine(target, "Extensions", "Old.dll"), "old");
        // Each file's time is a base time plus its size in minutes, so A.dll is 2000 minutes later
        // and the files differ.
        var assemblies = new[] { NewFile(files, "A.dll", 2000), NewFile(files, "B.dll", 3000) };
        var extension = NewFile(files, "Ext.dll", 10);

        using (var client = StartAgent(agentDirectory, out var agent))
        using (agent)
            await client.UpdateAgentAsync(AgentType.HostedAgent, assemblies, [extension], ["Old.dll"], "inst1");

        foreach (var assembly in assemblies)
            AssertCopied(assembly, Path.Combine(target, Path.GetFileName(assembly)));
        AssertCopied(extension, Path.Combine(target, "Extensions", "Ext.dll"));
        Assert.False(File.Exists(Path.Combine(target, "Extensions", "Old.dll")));
    }

    [Fact]
    public async Task PackageOverloadWritesItsFilesAndChecksItsArguments()
    {
        var (agentDirectory, files) = (AgentProcess.NewDirectory(), AgentProcess.NewDirectory());
        var package = new AgentUpdatePackage([NewFile(files, "A.dll", 500), NewFile(files, "B.dll", 700)]);
        using var client = StartAgent(agentDirectory, out var agent);
        using (agent)
        {
            // A null package, extension list or deletion list throws ArgumentNullException.
            await Assert.ThrowsAsync<ArgumentNullException>(() => client.UpdateAgentAsync(AgentType.HostedAgent, (AgentUpdatePackage)null, [], [], null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => client.UpdateAgentAsync(AgentType.HostedAgent, package, null, [], null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => client.UpdateAgentAsync(AgentType.HostedAgent, package, [], null, null));
            // With no instance id, the files land directly in agentDirectory/HostedAgent.
            await client.UpdateAgentAsync(AgentType.HostedAgent, package, [], [], null);
        }

        foreach (var file in package.Files)
            AssertCopied(file.FullName, Path.Combine(agentDirectory, "HostedAgent", file.Name));
    }

    private static MetaAgentClient StartAgent(string directory, out AgentProcess agent)
    {
        var port = AgentProcess.FreePort();
        agent = AgentProcess.StartStandIn("--dir", directory, "--listen", port.ToString());
        return new MetaAgentClient(new AgentEndpoint("127.0.0.1", port, null, null));
    }

    private static string NewFile(string directory, string name, int size)
    {
        var path = Path.Combine(directory, name);
        File.WriteAllBytes(path, Random.Shared.GetItems<byte>([1, 2, 3], size));
        File.SetLastWriteTimeUtc(path, new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc).AddMinutes(size));
        return path;
    }

    private static void AssertCopied(string source, string copy)
    {
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(copy));
        // Timestamps are compared too, because the update sets each file's last write time.
        Assert.Equal(File.GetLastWriteTimeUtc(source), File.GetLastWriteTimeUtc(copy));
    }
}
