using System.IO;
using System.Threading.Tasks;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Commands;

[AgentCommand(AgentCommandCode.GetTempPath)]
internal sealed class GetTempPathCommand : AgentCommand<string>
{
    public override Task<string> GetResponseAsync() => Task.FromResult(HostedAgentProcess.TempPath);

    /// <summary>
    /// A null path is written as an empty string, because BinaryWriter.Write(string) rejects null.
    /// </summary>
    public override void SerializeResponse(Stream stream, string result) => new BinaryWriter(stream, PrivobexLib.UTF8Encoding).Write(result ?? string.Empty);

    /// <summary>
    /// Reads the length-prefixed string written by SerializeResponse, so both sides must use the
    /// same encoding.
    /// </summary>
    public override string DeserializeResponse(Stream stream) => new BinaryReader(stream, PrivobexLib.UTF8Encoding).ReadString();
    protected override void Serialize(Stream stream) { }

    protected override void Deserialize(Stream stream) { }
}
