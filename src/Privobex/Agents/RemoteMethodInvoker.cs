using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents.Commands;

namespace Privobex.Agents;

/// <summary>
/// Runs a static method on the agent: the call goes out written by <see cref="RemoteMethodSerializer"/>
/// in a <see cref="RemoteMethodCommand"/>, and its result comes back the same way.
/// </summary>
internal sealed class RemoteMethodInvoker
{
    private readonly PrivobexAgentClient agent;

    public RemoteMethodInvoker(PrivobexAgentClient agent) => this.agent = agent;

    public Task InvokeActionAsync<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2) => this.agent.ExecuteCommandAsync(new RemoteMethodCommand(action, [arg1, arg2]));

    /// <summary>
    /// A stream that the method opens stays open on the agent; the caller gets a
    /// <see cref="RemoteFileStream"/> over it, at the end for <see cref="FileMode.Append"/>.
    /// </summary>
    public async Task<TResult> InvokeFuncAsync<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, TResult> func, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
    {
        object[] arguments = [arg1, arg2, arg3, arg4];
        var result = await this.agent.ExecuteCommandAsync(new RemoteMethodCommand(func, arguments)).ConfigureAwait(false);
        if (typeof(TResult) == typeof(Stream) && result is object[] file)
        {
            var length = (long)file[1];
            var position = arguments.Contains(FileMode.Append) ? length : 0;
            result = new RemoteFileStream(this.agent, (Guid)file[0], length, arguments.OfType<FileAccess>().Single(), position, (byte[])file[2]);
        }

        return (TResult)result;
    }
}
