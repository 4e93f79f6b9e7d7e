using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// A request that a client sends to an agent: its code and <see cref="Serialize"/> bytes go out, and
/// the agent reads them back with <see cref="Deserialize"/> and runs it.
/// </summary>
internal abstract class AgentCommand
{
    private static readonly Dictionary<AgentCommandCode, Type> commandTypes = typeof(AgentCommand).Assembly.GetTypes()
        .Where(t => t.GetCustomAttribute<AgentCommandAttribute>() != null)
        .ToDictionary(t => t.GetCustomAttribute<AgentCommandAttribute>().Code);

    /// <summary>
    /// Reads a command's code and arguments, as <see cref="WriteRequest"/> wrote them.
    /// </summary>
    public static AgentCommand ReadRequest(Stream stream)
    {
        var code = new BinaryReader(stream).ReadInt32();
        if (!commandTypes.TryGetValue((AgentCommandCode)code, out var type))
            throw new NotSupportedException($"No command has the code {code}.");

        var command = (AgentCommand)Activator.CreateInstance(type, true);
        command.Deserialize(stream);
        return command;
    }

    /// <summary>
    /// Writes the command's code and arguments.
    /// </summary>
    public void WriteRequest(Stream stream)
    {
        new BinaryWriter(stream).Write((int)this.GetType().GetCustomAttribute<AgentCommandAttribute>().Code);
        this.Serialize(stream);
    }

    internal abstract Task<object> RunAsync();
    internal abstract void WriteResponse(Stream stream, object response);
    internal abstract object ReadResponse(Stream stream);
    protected abstract void Serialize(Stream stream);
    protected abstract void Deserialize(Stream stream);
}

/// <summary>
/// A command whose answer is a <typeparamref name="T"/>. The answer of a command that does not
/// override the response methods is empty on the wire and the default value to the caller.
/// </summary>
internal abstract class AgentCommand<T> : AgentCommand
{
    /// <summary>
    /// Runs the command on the agent.
    /// </summary>
    public abstract Task<T> GetResponseAsync();
    public virtual void SerializeResponse(Stream stream, T result)
    {
    }
    public virtual T DeserializeResponse(Stream stream) => default;

    internal override async Task<object> RunAsync() => await this.GetResponseAsync().ConfigureAwait(false);
    internal override void WriteResponse(Stream stream, object response) => this.SerializeResponse(stream, (T)response);
    internal override object ReadResponse(Stream stream) => this.DeserializeResponse(stream);
}
