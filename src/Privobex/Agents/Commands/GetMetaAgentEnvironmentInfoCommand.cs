using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Privobex.Agents.Commands;

/// <summary>
/// Asks the agent for its machine's operating system and its runtime.
/// </summary>
[AgentCommand(AgentCommandCode.GetMetaAgentEnvironmentInfo)]
internal sealed class GetMetaAgentEnvironmentInfoCommand : AgentCommand<MetaAgentEnvironmentInfo>
{
    public override Task<MetaAgentEnvironmentInfo> GetResponseAsync()
    {
        // The checks run in order. Any other system reports Unknown.
        var platform = OperatingSystem.IsWindows() ? PrivobexAgentPlatform.Windows
            : OperatingSystem.IsLinux() ? PrivobexAgentPlatform.Linux
            : OperatingSystem.IsMacOS() ? PrivobexAgentPlatform.MacOS
            : PrivobexAgentPlatform.Unknown;
        // Only a description starting with ".NET Framework" counts as DotNetFramework. Every other
        // runtime reports DotNet, so this never yields an Unknown framework.
        var framework = RuntimeInformation.FrameworkDescription.StartsWith(".NET Framework", StringComparison.Ordinal) ? PrivobexAgentFramework.DotNetFramework : PrivobexAgentFramework.DotNet;
        return Task.FromResult(new MetaAgentEnvironmentInfo(platform, framework));
    }

    /// <summary>
    /// Each enum goes as one byte, so its values must stay within 0 to 255. DeserializeResponse
    /// reads the two bytes in this order.
    /// </summary>
    public override void SerializeResponse(Stream stream, MetaAgentEnvironmentInfo result)
    {
        stream.WriteByte((byte)result.Platform);
        stream.WriteByte((byte)result.Framework);
    }

    public override MetaAgentEnvironmentInfo DeserializeResponse(Stream stream) => new((PrivobexAgentPlatform)stream.ReadByte(), (PrivobexAgentFramework)stream.ReadByte());

    /// <summary>
    /// This command carries no request data.
    /// </summary>
    protected override void Serialize(Stream stream)
    {
    }

    protected override void Deserialize(Stream stream)
    {
    }
}
