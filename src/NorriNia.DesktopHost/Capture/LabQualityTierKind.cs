namespace NorriNia.DesktopHost.Capture;

/// <summary>Quality tiers, from the narrowest width to native.</summary>
internal enum LabQualityTierKind
{
    Low,
    Medium,
    Auto,
    Native,
}
