using System;

namespace Privobex.Agents.PowerShell.Hosting;

// CLR nonsense to load the PowerShell wrapper types in a different app domain
public sealed class PowerShellJobWrapperWrapper : MarshalByRefObject
{
    /// <summary>
    /// Forwards every member to the inner wrapper so only this proxy type crosses the domain
    /// boundary.
    /// </summary>
    private readonly PowerShellJobWrapper wrapper;

    public PowerShellJobWrapperWrapper(PowerShellJobWrapper wrapper)
    {
        this.wrapper = wrapper;
        // Re-raises inner events with this object as sender, so handlers never receive the inner
        // wrapper.
        this.wrapper.DataAvailable += (s, e) => this.OnDataAvailable(e);
    }

    public event EventHandler<JobDataEventArgs>? DataAvailable;

    public bool HasCompleted => this.wrapper.HasCompleted;
    public string? Result => this.wrapper.Result;

    public void Start() => this.wrapper.Start();

    public void Dispose() => this.wrapper.Dispose();

    private void OnDataAvailable(JobDataEventArgs e) => this.DataAvailable?.Invoke(this, e);
}
