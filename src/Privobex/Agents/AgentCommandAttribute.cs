using System;

namespace Privobex.Agents;

/// <summary>
/// Gives an agent command its wire code.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class AgentCommandAttribute : Attribute
{
    public AgentCommandAttribute(AgentCommandCode code) => this.Code = code;

    public AgentCommandCode Code { get; }
}
