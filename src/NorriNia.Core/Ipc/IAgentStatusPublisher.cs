using System;
using NorriNia.Contracts.Ipc;

namespace NorriNia.Core.Ipc;

/// <summary>
/// Publishes agent status to IPC listeners.
/// </summary>
public interface IAgentStatusPublisher
{
    /// <summary>Latest snapshot.</summary>
    AgentStatusSnapshot Current { get; }

    /// <summary>
    /// Raised after the current snapshot changes; the sender argument is the only payload.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// With preserveRemoteAssistState left true, the remote-assist fields already held survive a
    /// new snapshot.
    /// </summary>
    void Publish(AgentStatusSnapshot snapshot, bool preserveRemoteAssistState = true);

    /// <summary>Updates remote-assist fields.</summary>
    void SetRemoteAssistState(bool active, Guid sessionId);
}

/// <summary>
/// Admits connecting IPC clients on the named pipe.
/// </summary>
public interface IUnattendedAccessClientAuthorizer
{
    /// <summary>
    /// On false, rejectReason explains the refusal; on success, changedBy names the admitted client
    /// for attribution.
    /// </summary>
    bool TryAuthorize(System.IO.Pipes.NamedPipeServerStream pipe, out string changedBy, out string rejectReason);
}
