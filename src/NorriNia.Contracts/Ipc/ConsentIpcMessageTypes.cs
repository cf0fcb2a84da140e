namespace NorriNia.Contracts.Ipc;

/// <summary>
/// Local consent IPC message types.
/// </summary>
public static class ConsentIpcMessageTypes
{
    /// <summary>Service → user: consent request.</summary>
    public const string ConsentPrompt = "consent.prompt";

    /// <summary>User UI → service: session consent decision.</summary>
    public const string ConsentDecision = "consent.decision";
}
