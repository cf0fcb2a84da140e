using System.Security.Principal;

namespace NorriNia.Core.Consent;

/// <summary>Where the agent runs and who sits at the console. The agent's service hands it in.</summary>
public interface IConsentSessionEnvironment
{
    /// <summary>Terminal-services session of the current process (0 for a service).</summary>
    int GetCurrentProcessSessionId();

    /// <summary>SID of the user logged on at the active console, or null when there is none.</summary>
    SecurityIdentifier? TryGetActiveUserSid();
}
