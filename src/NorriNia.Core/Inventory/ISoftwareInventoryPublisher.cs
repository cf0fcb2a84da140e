/*
 * Narrow contract for publishing software inventory; unlike the coordinator's method of the same
 * name, its reason defaults to "package_deploy".
 */
using System.Threading;
using System.Threading.Tasks;
using NorriNia.Core.Identity;

namespace NorriNia.Core.Inventory;

public interface ISoftwareInventoryPublisher
{
    Task<bool> PublishSoftwareAsync(
        DeviceIdentity identity,
        bool force,
        CancellationToken cancellationToken,
        string reason = "package_deploy");
}
