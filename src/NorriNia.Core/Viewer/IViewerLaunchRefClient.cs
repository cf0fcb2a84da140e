/*
 * Contract exchanging a launch reference for a result, with an optional gateway base URL that
 * defaults to null.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace NorriNia.Core.Viewer;

public interface IViewerLaunchRefClient
{
    Task<ViewerLaunchRefExchangeResult> ExchangeAsync(
        string launchRef,
        string? gatewayBaseUrl = null,
        CancellationToken cancellationToken = default);
}
