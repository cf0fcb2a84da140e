namespace NorriNia.Core.Consent;

/// <summary>Decision rules shared by the consent prompt window and its tests.</summary>
public static class ConsentDecisionRules
{
    /// <summary>
    /// A closed window keeps the decision already made; without one it counts as declined, so a
    /// closed window is never approval.
    /// </summary>
    public static ConsentPromptResult OnWindowClosed(bool alreadyDecided, ConsentPromptResult? prior) =>
        alreadyDecided && prior is not null ? prior : ConsentPromptResult.Declined();
}
