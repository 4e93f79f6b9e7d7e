using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents.Hosting;

/// <summary>
/// The hosted agent process: reads requests from its console, runs each command on its own task
/// and writes its answer back.
/// </summary>
internal static class HostedAgentProcess
{
    /// <summary>
    /// Gets the agent's directory, or null when none was given.
    /// </summary>
    public static string? AgentDirectory { get; private set; }

    /// <summary>
    /// Gets the agent's temporary folder, or null when no directory was given.
    /// </summary>
    public static string? TempPath { get; private set; }

    /// <summary>
    /// Runs the agent: <c>Privobex.Agents [agentDirectory]</c>.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (args.Length > 0)
        {
            AgentDirectory = Path.GetFullPath(args[0]);
            TempPath = Directory.CreateDirectory(Path.Combine(AgentDirectory, "Temp")).FullName;
        }

        // Commands still running when the end comes are answered before the process ends.
        var running = new List<Task>();
        using var messenger = new ConsoleMessenger();
        while (await messenger.GetNextMessageAsync().ConfigureAwait(false) is { } message)
        {
            running.RemoveAll(t => t.IsCompleted);
            if (message.Length > 0)
                running.Add(Task.Run(() => RunCommandAsync(messenger, message)));
        }

        await Task.WhenAll(running).ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// A request is a 16-byte id, the command's code and its arguments; the answer is the id, a
    /// status byte (0 done, 1 failed), then the command's response or the error message.
    /// </summary>
    private static async Task RunCommandAsync(IAgentMessenger messenger, Stream request)
    {
        using var answer = new MemoryStream();
        var writer = new BinaryWriter(answer, PrivobexLib.UTF8Encoding);
        writer.Write(0);
        writer.Write(new BinaryReader(request).ReadBytes(16));
        try
        {
            var command = AgentCommand.ReadRequest(request);
            var response = await command.RunAsync().ConfigureAwait(false);
            writer.Write((byte)0);
            command.WriteResponse(answer, response);
        }
        catch (Exception ex)
        {
            answer.SetLength(20);
            answer.Position = 20;
            writer.Write((byte)1);
            writer.Write(ex.Message);
        }

        answer.Position = 0;
        writer.Write((int)answer.Length - 4);
        await messenger.SendMessageAsync(answer).ConfigureAwait(false);
    }
}
