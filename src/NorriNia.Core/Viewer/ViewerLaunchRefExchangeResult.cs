namespace NorriNia.Core.Viewer;

/// <summary>Outcome of <see cref="IViewerLaunchRefClient.ExchangeAsync"/>.</summary>
public sealed class ViewerLaunchRefExchangeResult
{
}
