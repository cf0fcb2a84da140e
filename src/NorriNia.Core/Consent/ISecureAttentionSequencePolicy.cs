namespace NorriNia.Core.Consent;

/// <summary>The machine policy that lets services send the secure attention sequence (Ctrl+Alt+Del).</summary>
public interface ISecureAttentionSequencePolicy
{
    /// <summary>True when services may now generate SAS.</summary>
    bool TryEnableForServices();
}
