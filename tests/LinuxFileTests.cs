using System.Security.Cryptography;

namespace Privobex.Agents.Tests;

public sealed class LinuxFileTests : IDisposable
{
    private readonly TestPullServer server = TestPullServer.Listen();
    private readonly string directory = AgentProcess.NewDirectory();
    private readonly AgentProcess agent;
    private readonly RemoteLinuxFileOperationsExecuter files;

    public LinuxFileTests()
    {
        this.agent = this.server.Dial("agent-1", this.directory);
        // This is the server's handle to the agent that dialled in as "agent-1".
        this.files = new RemoteLinuxFileOperationsExecuter(this.server.GetAgent(AgentType.HostedAgent, TestPullServer.Id("agent-1")));
    }

    public void Dispose()
    {
        this.agent.Dispose();
        this.server.Dispose();
    }

    [Fact]
    public async Task WritesAndReadsBackAFile()
    {
        var path = Path.Combine(this.directory, "data.bin");
        var data = RandomNumberGenerator.GetBytes(100 * 1024);

        // 0b110_100_000 is rw-r-----, checked at the assert below.
        using (var stream = await this.files.OpenFileAsync(path, FileMode.Create, FileAccess.Write, 0b110_100_000))
        {
            // 70000 bytes go synchronously and the remaining 32400 of 102400 asynchronously,
            // crossing the 65536 mark.
            stream.Write(data, 0, 70000);
            await stream.WriteAsync(data.AsMemory(70000));
        }

        Assert.Equal(data, File.ReadAllBytes(path));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead, File.GetUnixFileMode(path));
        using (var stream = await this.files.OpenFileAsync(path, FileMode.Open, FileAccess.Read, 0))
        {
            var read = new byte[data.Length];
            stream.ReadExactly(read);
            Assert.Equal(data, read);
            // Ten bytes from 65530 straddle the 65536 mark.
            stream.Position = 65530;
            stream.ReadExactly(read, 0, 10);
            Assert.Equal(data[65530..65540], read[..10]);
            // Seeking 3 back from the end leaves Read only the last 3 bytes.
            stream.Seek(-3, SeekOrigin.End);
            Assert.Equal(data[^3..], read[..stream.Read(read)]);
        }
    }

    [Fact]
    public async Task SetsModesAndLength()
    {
        var folder = Path.Combine(this.directory, "sub");
        var path = Path.Combine(folder, "text.txt");

        // 0b111_101_000 is rwxr-x---.
        await this.files.CreateDirectoryAsync(folder, 0b111_101_000);
        // The create mode 0b110_000_000 (rw-------) is later replaced by 0b100_100_100
        // (r--r--r--).
        using (var stream = await this.files.OpenFileAsync(path, FileMode.CreateNew, FileAccess.ReadWrite, 0b110_000_000))
        {
            stream.Write("0123456789"u8);
            stream.Position = 0;
            var read = new byte[20];
            Assert.Equal("0123456789"u8.ToArray(), read[..stream.Read(read)]);
            // Truncating leaves "0123".
            stream.SetLength(4);
        }

        await this.files.SetFileModeAsync(path, 0b100_100_100);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute, File.GetUnixFileMode(folder));
        Assert.Equal("0123", File.ReadAllText(path));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead, File.GetUnixFileMode(path));
    }

    [Fact]
    public async Task OpeningAMissingFileFailsWithTheAgentsMessage()
    {

        // The agent's failure surfaces as InvalidOperationException carrying the agent's message,
        // which names the file.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => this.files.OpenFileAsync(Path.Combine(this.directory, "missing.txt"), FileMode.Open, FileAccess.Read, 0));
        Assert.Contains("missing.txt", ex.Message);
    }
}
