using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Privobex.Agents.Tests;

public class PullTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task MetaAgentAnswersOverThePullConnection(bool tls)
    {
        using var rsa = RSA.Create(2048);
        // The certificate is self-signed for localhost and valid from a day before to a day after
        // now. Without TLS it is null and the listener runs plain TCP.
        using var certificate = tls ? new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)) : null;
        using var server = TestPullServer.Listen(certificate);
        using var agent = server.Dial("agent-1", AgentProcess.NewDirectory(), tls ? ["--tls"] : []);

        var info = await server.GetMetaAgent(TestPullServer.Id("agent-1")).GetEnvironmentInfoAsync();

        // This expects Linux and .NET, so the test assumes a Linux runner.
        Assert.Equal(new MetaAgentEnvironmentInfo(PrivobexAgentPlatform.Linux, PrivobexAgentFramework.DotNet), info);
        // Validation happens once with the agent's id, on the same connection that
        // OnConnectionReceived saw.
        var (id, connection) = Assert.Single(server.Validated);
        Assert.Equal(TestPullServer.Id("agent-1"), id);
        Assert.Same(connection, Assert.Single(server.Received));
    }

    [Fact]
    public async Task RefusedAgentIsLoggedAndCommandsTimeOut()
    {
        using var server = TestPullServer.Listen(refuse: true);
        using var agent = server.Dial("agent-1", AgentProcess.NewDirectory());

        // A refused agent never becomes available, so the command waits out
        // WaitForConnectionTimeout (5 seconds here) and throws.
        await Assert.ThrowsAsync<TimeoutException>(() => server.GetMetaAgent(TestPullServer.Id("agent-1")).GetEnvironmentInfoAsync());
        // The listener logs the validation exception's message.
        Assert.Contains("agent refused", Assert.Single(server.Logged).Message);
    }

    [Fact]
    public async Task NewConnectionReplacesTheOldAndDisconnectRemovesTheAgent()
    {
        using var server = TestPullServer.Listen();
        var id = TestPullServer.Id("agent-1");
        var first = server.Dial("agent-1", AgentProcess.NewDirectory());
        await server.GetMetaAgent(id).GetEnvironmentInfoAsync();
        // A second dial with the same id replaces the first connection.
        using var second = server.Dial("agent-1", AgentProcess.NewDirectory());
        await WaitUntil(() => server.Validated.Count == 2);

        // Dropping the old connection leaves the agent reachable through the new one and logs
        // nothing.
        first.Dispose();
        await WaitUntil(() => server.Disconnected.Count == 1);
        Assert.Equal(PrivobexAgentPlatform.Linux, (await server.GetMetaAgent(id).GetEnvironmentInfoAsync()).Platform);
        Assert.Empty(server.Logged);

        second.Dispose();
        await WaitUntil(() => server.Disconnected.Count == 2);
        // With both connections gone, commands time out again.
        await Assert.ThrowsAsync<TimeoutException>(() => server.GetMetaAgent(id).GetEnvironmentInfoAsync());
    }

    [Fact]
    public void GetAgentChecksItsArguments()
    {
        using var server = TestPullServer.Listen();
        // GetAgent rejects the MetaAgent type, which has its own GetMetaAgent.
        Assert.Throws<ArgumentException>(() => server.GetAgent(AgentType.MetaAgent, TestPullServer.Id("agent-1")));
        Assert.Throws<ArgumentNullException>(() => server.GetAgent(AgentType.HostedAgent, null));
        Assert.Throws<ArgumentNullException>(() => server.GetMetaAgent(null));
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // This polls up to 200 × 50 ms = 10 s, then asserts once more so a timeout fails the test.
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}
