using System;
using System.Threading.Tasks;

namespace Privobex.Agents;

/// <summary>
/// An agent client that runs remote jobs.
/// </summary>
internal interface IJobRunningAgentClient
{
    void CancelJob(Guid jobId);
    Task SubmitJobDataAsync(Guid jobId, byte[] data);
}
