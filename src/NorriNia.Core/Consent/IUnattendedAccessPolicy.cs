namespace NorriNia.Core.Consent;

/// <summary>Read side of the unattended-access flag.</summary>
public interface IUnattendedAccessPolicy
{
    bool IsEnabled { get; }
}

/// <summary>The policy used when none is handed in: unattended access is off.</summary>
public sealed class DisabledUnattendedAccessPolicy : IUnattendedAccessPolicy
{
    public static readonly DisabledUnattendedAccessPolicy Instance = new();

    private DisabledUnattendedAccessPolicy()
    {
    }

    public bool IsEnabled => false;
}
