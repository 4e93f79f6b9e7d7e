using Privobex.Agents.Connections;

namespace Privobex.Agents;

/// <summary>
/// Represents an agent client connected to an agent of a given type.
/// </summary>
public sealed class PrivobexAgentClient : PrivobexAgentClientBase
{
    internal PrivobexAgentClient(AgentType agentType, AgentEndpoint endpoint, IServerConnectionFactory connectionFactory)
        : base(agentType, endpoint, null, connectionFactory)
    {
    }
}
