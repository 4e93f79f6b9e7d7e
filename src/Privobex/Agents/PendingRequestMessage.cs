using System.Threading.Tasks;

namespace Privobex.Agents
{
    /// <summary>
    /// Pairs a request's Id with its command so a reply can complete the waiting caller through
    /// CompletionSource.
    /// </summary>
    internal sealed class PendingRequestMessage
    {
        public PendingRequestMessage(System.Guid id, AgentCommand command)
        {
            this.Id = id;
            this.RequestCommand = command;
        }

        public System.Guid Id { get; }
        public AgentCommand RequestCommand { get; }
        // Callers resume off the thread that reads the answers, so a caller that blocks on its next
        // command cannot stop that answer from being read.
        public TaskCompletionSource<object> CompletionSource { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
