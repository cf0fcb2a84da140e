using NorriNia.Contracts.Ipc;

namespace NorriNia.Core.Ipc;

/// <summary>
/// Holds the current agent status and raises <see cref="Changed"/> after every change. Snapshots
/// are copied in and out, so a caller's object never changes what listeners see.
/// </summary>
public sealed class AgentStatusPublisher : IAgentStatusPublisher
{
    private readonly object _gate = new();
    private AgentStatusSnapshot _current = new();

    public AgentStatusSnapshot Current
    {
        get
        {
            lock (_gate)
            {
                return Copy(_current);
            }
        }
    }

    public event EventHandler? Changed;

    public void Publish(AgentStatusSnapshot snapshot, bool preserveRemoteAssistState = true)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_gate)
        {
            var next = Copy(snapshot);
            if (preserveRemoteAssistState)
            {
                next.RemoteAssistActive = _current.RemoteAssistActive;
                next.RemoteAssistSessionId = _current.RemoteAssistSessionId;
            }

            _current = next;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetRemoteAssistState(bool active, Guid sessionId)
    {
        lock (_gate)
        {
            var next = Copy(_current);
            next.RemoteAssistActive = active;
            next.RemoteAssistSessionId = sessionId;
            next.UpdatedAtUtc = DateTimeOffset.UtcNow;
            _current = next;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static AgentStatusSnapshot Copy(AgentStatusSnapshot s) => new()
    {
        DeviceId = s.DeviceId,
        Uid = s.Uid,
        Online = s.Online,
        AgentVersion = s.AgentVersion,
        Hostname = s.Hostname,
        UpdatedAtUtc = s.UpdatedAtUtc,
        RemoteAssistActive = s.RemoteAssistActive,
        RemoteAssistSessionId = s.RemoteAssistSessionId,
    };
}
