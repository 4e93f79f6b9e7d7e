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
        public TaskCompletionSource<object> CompletionSource { get; } = new();
    }
}
