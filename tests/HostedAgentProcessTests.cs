using System.Text;

namespace Privobex.Agents.Tests;

public class HostedAgentProcessTests
{
    [Fact]
    public void GetTempPathOverTheConsole()
    {
        var directory = AgentProcess.NewDirectory();
        using var agent = new AgentProcess("Privobex.Agents", directory);

        // A leading 0 status byte marks success and is followed by the answer.
        var answer = Exchange(agent, AgentCommandCode.GetTempPath);

        Assert.Equal(0, answer.ReadByte());
        // The temp path is the agent directory's Temp folder, and it is created on request.
        Assert.Equal(Path.Combine(directory, "Temp"), new BinaryReader(answer).ReadString());
        Assert.True(Directory.Exists(Path.Combine(directory, "Temp")));
    }

    [Fact]
    public void UnknownCodeFailsWithoutEndingAndMinusOneEnds()
    {
        using var agent = new AgentProcess("Privobex.Agents");

        // An unknown code answers with status 1 and a message naming the code, and the agent keeps
        // running.
        var failed = Exchange(agent, (AgentCommandCode)99);
        Assert.Equal(1, failed.ReadByte());
        Assert.Contains("99", new BinaryReader(failed).ReadString());

        var answer = Exchange(agent, AgentCommandCode.GetTempPath);
        Assert.Equal(0, answer.ReadByte());
        // An agent started without a directory answers an empty path.
        Assert.Equal("", new BinaryReader(answer).ReadString());

        // Four 0xFF bytes are a length of -1, which ends the agent with exit code 0.
        agent.Process.StandardInput.Write("ffffffff");
        agent.Process.StandardInput.Flush();
        Assert.True(agent.Process.WaitForExit(10000));
        Assert.Equal(0, agent.Process.ExitCode);
    }

    [Fact]
    public void EndOfInputInsideAMessageEnds()
    {
        using var agent = new AgentProcess("Privobex.Agents");

        // "14000000" announces 20 bytes but only one follows before input closes, and the agent
        // still exits with 0.
        agent.Process.StandardInput.Write("1400000011");
        agent.Process.StandardInput.Close();
        Assert.True(agent.Process.WaitForExit(10000));
        Assert.Equal(0, agent.Process.ExitCode);
    }

    /// <summary>
    /// Writes a request as hex and returns its answer after the request's id.
    /// </summary>
    private static MemoryStream Exchange(AgentProcess agent, AgentCommandCode code)
    {
        var id = Guid.NewGuid();
        // On a little-endian machine the frame is 14 00 00 00 (20 = 16-byte id + 4-byte code),
        // then the id, then the code, sent as one hex string.
        agent.Process.StandardInput.Write(Convert.ToHexString([.. BitConverter.GetBytes(20), .. id.ToByteArray(), .. BitConverter.GetBytes((int)code)]));
        agent.Process.StandardInput.Flush();

        var answer = Convert.FromHexString(agent.Process.StandardOutput.ReadLine());
        // The first four bytes give the length of the rest.
        Assert.Equal(answer.Length - 4, BitConverter.ToInt32(answer));
        Assert.Equal(id, new Guid(answer.AsSpan(4, 16)));
        // The 4-byte length and the 16-byte id are skipped.
        return new MemoryStream(answer, 20, answer.Length - 20);
    }
}
