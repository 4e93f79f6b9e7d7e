using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Privobex.Agents.Commands;

/// <summary>
/// Runs on the agent the method that <see cref="RemoteMethodSerializer"/> wrote, and answers with
/// its result. A stream that the method returns is held open in <see cref="RemoteFileHost"/>, and
/// the answer is its id, length and first bytes.
/// </summary>
[AgentCommand(AgentCommandCode.RemoteMethod)]
internal sealed class RemoteMethodCommand : AgentCommand<object>
{
    private readonly Delegate call;
    private readonly object[] arguments;
    private RemoteMethodSerializer.DeserializedMethod method;

    public RemoteMethodCommand(Delegate call, object[] arguments)
    {
        this.call = call;
        this.arguments = arguments;
    }

    private RemoteMethodCommand()
    {
    }

    public override async Task<object> GetResponseAsync()
    {
        var result = this.method.Method.Invoke(this.method.TargetObject, BindingFlags.DoNotWrapExceptions, null, this.method.Arguments, null);
        if (result is Stream stream)
        {
            var file = await RemoteFileHost.AddFileAsync(new OpenHostedFile(stream), stream.CanWrite ? FileAccess.Write : FileAccess.Read).ConfigureAwait(false);
            return new object[] { file.Item1, file.Item2, file.Item3 };
        }

        return result;
    }

    public override void SerializeResponse(Stream stream, object result) => RemoteMethodSerializer.SerializeResponse(stream, result);

    public override object DeserializeResponse(Stream stream) => RemoteMethodSerializer.DeserializeResponse(stream);

    protected override void Serialize(Stream stream) => RemoteMethodSerializer.Serialize(this.call.Method, this.call.Target, this.arguments, stream);

    protected override void Deserialize(Stream stream) => this.method = RemoteMethodSerializer.Deserialize(stream);
}
