using Privobex.Agents.Commands;

namespace Privobex.Agents.Tests;

public class PushTests
{
    [Fact]
    public async Task MetaAgentAnswersOverPush()
    {
        var port = AgentProcess.FreePort();
        using var agent = AgentProcess.StartStandIn("--dir", AgentProcess.NewDirectory(), "--listen", port.ToString(), "--key", "secret");
        // The key must match the agent's --key.
        using var client = new MetaAgentClient(new AgentEndpoint("127.0.0.1", port, "secret", null));

        Assert.Equal(new MetaAgentEnvironmentInfo(PrivobexAgentPlatform.Linux, PrivobexAgentFramework.DotNet), await client.GetEnvironmentInfoAsync());
    }

    [Fact]
    public async Task WrongKeyAnswersUnknownAndNothingListeningFails()
    {
        var port = AgentProcess.FreePort();
        using (var agent = AgentProcess.StartStandIn("--dir", AgentProcess.NewDirectory(), "--listen", port.ToString(), "--key", "secret"))
        {
            using var client = new MetaAgentClient(new AgentEndpoint("127.0.0.1", port, "other", null));
            // A wrong key does not fail the call. The agent answers Unknown for both platform and
            // framework.
            Assert.Equal(new MetaAgentEnvironmentInfo(PrivobexAgentPlatform.Unknown, PrivobexAgentFramework.Unknown), await client.GetEnvironmentInfoAsync());
        }

        // The agent is disposed, so nothing listens on the port, and the reason must not be
        // FailedAuthentication.
        using var unreachable = new MetaAgentClient(new AgentEndpoint("127.0.0.1", port, "secret", null));
        var ex = await Assert.ThrowsAsync<AgentConnectionException>(() => unreachable.GetEnvironmentInfoAsync());
        Assert.NotEqual(AgentConnectionError.FailedAuthentication, ex.Reason);
    }

    [Fact]
    public async Task TwoCommandsAtOnceEachGetTheirAnswer()
    {
        var port = AgentProcess.FreePort();
        var directory = AgentProcess.NewDirectory();
        // The agent runs without --key, so the client passes null.
        using var agent = AgentProcess.StartStandIn("--dir", directory, "--listen", port.ToString());
        using var client = new MetaAgentClient(new AgentEndpoint("127.0.0.1", port, null, null));

        // Both requests are in flight on one client before either is awaited, and each answer must
        // reach its own request.
        var info = client.GetEnvironmentInfoAsync();
        var tempPath = client.ExecuteCommandAsync(new GetTempPathCommand());

        Assert.Equal(PrivobexAgentPlatform.Linux, (await info).Platform);
        Assert.Equal(Path.Combine(directory, "Temp"), await tempPath);
    }
}
