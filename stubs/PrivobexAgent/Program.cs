// A stand-in for the Privobex agent service, a host program that is not rebuilt here. It accepts
// push connections on loopback, dials pull servers, and for each connection starts the hosted agent
// process (Privobex.Agents, from src) and relays the messages between the connection and that
// process's console as hex.
//
// PrivobexAgent --dir DIR [--listen PORT] [--key KEY] [--connect HOST:PORT --id ID] [--tls]
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

var options = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i++)
    options[args[i]] = args[i] == "--tls" || i + 1 == args.Length ? "" : args[++i];

if (!options.TryGetValue("--dir", out var directory) || !(options.ContainsKey("--listen") || options.ContainsKey("--id") && options.ContainsKey("--connect")))
{
    Console.Error.WriteLine("usage: PrivobexAgent --dir DIR [--listen PORT] [--key KEY] [--connect HOST:PORT --id ID] [--tls]");
    return 2;
}

var tasks = new List<Task>();
if (options.TryGetValue("--listen", out var listenPort))
    tasks.Add(ListenAsync(int.Parse(listenPort), options.GetValueOrDefault("--key", "")));
if (options.TryGetValue("--connect", out var server))
    tasks.Add(ConnectAsync(server, options["--id"], options.ContainsKey("--tls")));
await Task.WhenAll(tasks);
return 0;

// Push: the server's first message holds the key; the answer is 1 when it matches, else 0 and close.
async Task ListenAsync(int port, string key)
{
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    Console.WriteLine($"listening on {port}");
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using (client)
            {
                var stream = client.GetStream();
                var accepted = await ReadMessageAsync(stream) is { } received && Encoding.UTF8.GetString(received) == key;
                stream.WriteByte(accepted ? (byte)1 : (byte)0);
                if (accepted)
                    await RelayAsync(stream);
            }
        });
    }
}

// Pull: dial the server, with TLS when asked (any certificate is accepted), and send the ID as key.
async Task ConnectAsync(string server, string id, bool tls)
{
    var separator = server.LastIndexOf(':');
    using var client = new TcpClient();
    await client.ConnectAsync(server[..separator], int.Parse(server[(separator + 1)..]));
    Stream stream = client.GetStream();
    if (tls)
    {
        var sslStream = new SslStream(stream, false, (_, _, _, _) => true);
        await sslStream.AuthenticateAsClientAsync(server[..separator]);
        stream = sslStream;
    }

    var key = Encoding.UTF8.GetBytes(id);
    await stream.WriteAsync(BitConverter.GetBytes(key.Length).Concat(key).ToArray());
    Console.WriteLine($"connected to {server}");
    await RelayAsync(stream);
}

// Starts the hosted agent process and copies bytes as hex between the connection and its console;
// when the connection closes, the process gets length -1 and is then killed.
async Task RelayAsync(Stream stream)
{
    var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
    startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Privobex.Agents.dll"));
    startInfo.ArgumentList.Add(directory);
    using var agent = Process.Start(startInfo)!;
    var toAgent = Task.Run(async () =>
    {
        var buffer = new byte[65536];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            await agent.StandardInput.WriteAsync(Convert.ToHexString(buffer, 0, read));
            await agent.StandardInput.FlushAsync();
        }
    });
    var fromAgent = Task.Run(async () =>
    {
        while (await agent.StandardOutput.ReadLineAsync() is { } line)
            await stream.WriteAsync(Convert.FromHexString(line));
    });
    await Task.WhenAny(toAgent, fromAgent);
    try
    {
        await agent.StandardInput.WriteAsync("ffffffff");
        await agent.StandardInput.FlushAsync();
    }
    catch (IOException)
    {
    }

    if (!agent.WaitForExit(1000))
        agent.Kill();
}

static async Task<byte[]?> ReadMessageAsync(Stream stream)
{
    var length = new byte[4];
    if (await stream.ReadAtLeastAsync(length, 4, false) < 4)
        return null;
    var message = new byte[BitConverter.ToInt32(length)];
    await stream.ReadExactlyAsync(message);
    return message;
}
