// The library's one short example: a pull server that waits for an agent to dial in, prints the
// meta agent's environment, then writes a file on the agent and reads it back.
//
//   dotnet run --project examples/PullServer -- 8123 /tmp/agent/hello.txt
//   dotnet run --project stubs/PrivobexAgent -- --dir /tmp/agent --connect 127.0.0.1:8123 --id agent-1
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Privobex.Agents;
using Privobex.Diagnostics;

var port = args.Length > 0 ? int.Parse(args[0]) : 8123;
var path = args.Length > 1 ? args[1] : "/tmp/agent/hello.txt";

using var server = new ExampleServer(port);
server.Start();
Console.WriteLine($"Waiting for an agent on port {port}...");
var agentId = await server.Connected.Task;

var info = await server.GetMetaAgent(agentId).GetEnvironmentInfoAsync();
Console.WriteLine($"Agent {Encoding.UTF8.GetString(agentId.UniqueKey)}: {info.Platform}, {info.Framework}");

var files = new RemoteLinuxFileOperationsExecuter(server.GetAgent(AgentType.HostedAgent, agentId));
await using (var stream = await files.OpenFileAsync(path, FileMode.Create, FileAccess.Write, 0b110_100_100))
    await stream.WriteAsync(Encoding.UTF8.GetBytes("Hello from the pull server." + files.NewLine));
await using (var stream = await files.OpenFileAsync(path, FileMode.Open, FileAccess.Read, 0))
    Console.Write($"{path}: {await new StreamReader(stream).ReadToEndAsync()}");

/// <summary>
/// Lets every agent in, without TLS, and hands on the first one.
/// </summary>
internal sealed class ExampleServer(int port) : PrivobexPullAgentServer(IPAddress.Loopback, port)
{
    public TaskCompletionSource<PullAgentHostIdentifier> Connected { get; } = new();

    public override void Log(IMessage message) => Console.Error.WriteLine($"{message.Level}: {message.Message}");

    protected override X509Certificate? GetCertificate() => null;

    protected override Task ValidateConnectionAsync(PullAgentHostIdentifier hostIdentifier, IPullConnection connection, CancellationToken cancellationToken)
    {
        this.Connected.TrySetResult(hostIdentifier);
        return Task.CompletedTask;
    }
}
