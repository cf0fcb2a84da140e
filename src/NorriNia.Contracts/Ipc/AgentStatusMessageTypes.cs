namespace NorriNia.Contracts.Ipc;

/// <summary>
/// Agent status IPC message type: read-only local status.
/// </summary>
public static class AgentStatusMessageTypes
{
    /// <summary>
    /// Message type for the read-only local agent status.
    /// </summary>
    public const string AgentStatus = "agent.status";
}
