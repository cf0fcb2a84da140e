/*
 * Asynchronous, cancellable contract that returns a WindowsUpdateScanSummary for one scan.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorriNia.Core.Jobs;

/// <summary>Windows update scan.</summary>
public interface IWindowsUpdateScanner
{
    Task<WindowsUpdateScanSummary> ScanAsync(CancellationToken cancellationToken);
}
