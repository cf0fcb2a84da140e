/*
 * Contract for sending device and software inventory through a send delegate attached at runtime,
 * and for recording the content hashes of snapshots already published.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Identity;

namespace NorriNia.Core.Inventory;

/// <summary>
/// Publishes captured inventory snapshots through an attached sender.
/// </summary>
public interface IInventoryPublishCoordinator
{
    bool IsAttached { get; }

    void Attach(Func<string, object, Guid?, CancellationToken, Task> send);

    /// <summary>
    /// The delegate argument defaults to null, so Detach can be called with no argument.
    /// </summary>
    void Detach(Func<string, object, Guid?, CancellationToken, Task>? send = null);

    Task<bool> PublishDeviceAsync(DeviceIdentity identity, string reason, bool force, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike PublishDeviceAsync, the reason comes last here and defaults to "scheduled".
    /// </summary>
    Task<bool> PublishSoftwareAsync(DeviceIdentity identity, bool force, CancellationToken cancellationToken, string reason = "scheduled");

    void RememberPublishedDeviceHash(string contentHash);

    void RememberPublishedSoftwareHash(string contentHash);
}
