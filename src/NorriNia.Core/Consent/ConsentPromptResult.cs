using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Consent;

/// <summary>
/// The user's answer to a consent prompt: one of the <see cref="SessionConsentDecisions"/> values
/// and the time it was made.
/// </summary>
public sealed record ConsentPromptResult(string Decision, DateTimeOffset DecidedAt)
{
    public static ConsentPromptResult Accepted() => new(SessionConsentDecisions.Accepted, DateTimeOffset.UtcNow);

    public static ConsentPromptResult Declined() => new(SessionConsentDecisions.Declined, DateTimeOffset.UtcNow);

    public static ConsentPromptResult Expired() => new(SessionConsentDecisions.Expired, DateTimeOffset.UtcNow);
}
