namespace NorriNia.Core.Update;

public sealed class AuthenticodeVerifyResult
{
    public bool Success { get; init; }

    /// <summary>Job reason code on failure; blank means "unsigned".</summary>
    public string? ReasonCode { get; init; }

    public string? Message { get; init; }
}
