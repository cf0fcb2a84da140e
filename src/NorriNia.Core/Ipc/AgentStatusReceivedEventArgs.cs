using NorriNia.Contracts.Ipc;

namespace NorriNia.Core.Ipc;

/// <summary>
/// One status event from <see cref="AgentStatusPipeClient"/>: a pushed snapshot while connected,
/// or Connected false with no snapshot when the service cannot be reached.
/// </summary>
public sealed class AgentStatusReceivedEventArgs : EventArgs
{
    public AgentStatusReceivedEventArgs(bool connected, AgentStatusSnapshot? snapshot)
    {
        Connected = connected;
        Snapshot = snapshot;
    }

    public bool Connected { get; }
    public AgentStatusSnapshot? Snapshot { get; }
}
