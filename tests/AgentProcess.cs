using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Privobex.Agents.Tests;

/// <summary>
/// A program of the test output folder, the stand-in agent or the hosted agent process, ended with
/// its children on Dispose.
/// </summary>
internal sealed class AgentProcess : IDisposable
{
    public AgentProcess(string program, params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        this.Process = Process.Start(startInfo);
    }

    public Process Process { get; }

    /// <summary>
    /// Starts the stand-in agent and waits until it listens or has dialled in.
    /// </summary>
    public static AgentProcess StartStandIn(params string[] args)
    {
        var agent = new AgentProcess("PrivobexAgent", args);
        Assert.NotNull(agent.Process.StandardOutput.ReadLine());
        return agent;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewDirectory() => Directory.CreateTempSubdirectory("privobex-").FullName;

    public void Dispose()
    {
        this.Process.Kill(true);
        this.Process.WaitForExit();
    }
}
