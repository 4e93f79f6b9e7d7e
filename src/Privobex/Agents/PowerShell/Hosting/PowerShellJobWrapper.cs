using System;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents.PowerShell.Hosting;

/// <summary>
/// Runs one RemoteJob and exposes its progress and final bytes; MarshalByRefObject lets callers in
/// another app domain use it through a proxy.
/// </summary>
public sealed class PowerShellJobWrapper : MarshalByRefObject, IDisposable
{
    private readonly RemoteJob job;
    private Task<byte[]>? jobTask;

    public PowerShellJobWrapper(RemoteJob job)
    {
        this.job = job;
        // Routes job progress into DataAvailable so subscribers see each chunk as it arrives.
        job.PostData = this.OnDataAvailable;
    }

    public event EventHandler<JobDataEventArgs>? DataAvailable;

    public bool HasCompleted => this.jobTask?.IsCompleted ?? false;
    /// <summary>
    /// Null until the task finishes; a faulted job rethrows here as AggregateException.
    /// </summary>
    public string? Result => this.HasCompleted ? Convert.ToBase64String(this.jobTask!.Result) : null;

    /// <summary>
    /// Calling Start again replaces the tracked task without stopping the earlier run.
    /// </summary>
    public void Start() => this.jobTask = Task.Run(this.ExecuteJobAsync);

    public void Dispose()
    {
        this.job?.Dispose();
    }

    private void OnDataAvailable(byte[] data) => this.DataAvailable?.Invoke(this, new JobDataEventArgs(data));

    private async Task<byte[]> ExecuteJobAsync()
    {
        var result = await this.job.ExecuteAsync(default).ConfigureAwait(false);
        using var stream = new MemoryStream();
        this.job.SerializeResponse(stream, result);
        return stream.ToArray();
    }
}
