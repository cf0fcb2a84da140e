using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Consent;

/// <summary>
/// Service end of the consent prompt: the per-session pipe that the Consent app connects to.
/// </summary>
public sealed class ConsentPromptService
{
    public const string PipeNamePrefix = "NorriNia.Consent.";

    /// <summary>Max UTF-8 JSON envelope size (excluding the 4-byte length prefix).</summary>
    public const int MaxFrameBytes = 16 * 1024;

    /// <summary>How long the service waits for the Consent app, and the app for the pipe and prompt.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);

    private readonly ILogger _logger;

    public ConsentPromptService(ILogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The name the Consent app is started with: <c>--pipe NorriNia.Consent.{sessionId}</c>.</summary>
    public static string PipeNameForSession(Guid sessionId) => PipeNamePrefix + sessionId;

    /// <summary>
    /// Creates the session's consent pipe with the consent user's ACL, waits for the Consent app
    /// (started by the caller with <see cref="PipeNameForSession"/>) and serves the prompt.
    /// Returns null on any refusal or failure; throws only when the caller's token is cancelled,
    /// which drops the pipe and so withdraws the prompt from the user.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task<ConsentPromptResult?> PromptAsync(
        ConsentIpcPayload prompt,
        SecurityIdentifier? userSid,
        bool lab,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        if (!TryBuildPipeSecurity(userSid, lab, out var pipeSecurity, out var refusal))
        {
            _logger.LogWarning("Consent pipe ACL unavailable for session_id {SessionId}: {Reason}.", prompt.SessionId, refusal);
            return null;
        }

        try
        {
            // One instance only, so no second process can serve or answer under this session's name.
            await using var pipe = NamedPipeServerStreamAcl.Create(
                PipeNameForSession(prompt.SessionId),
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                inBufferSize: 4 + MaxFrameBytes,
                outBufferSize: 4 + MaxFrameBytes,
                pipeSecurity);

            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                connect.CancelAfter(ConnectTimeout);
                await pipe.WaitForConnectionAsync(connect.Token).ConfigureAwait(false);
            }

            return await ServeAsync(pipe, prompt, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Consent prompt failed for session_id {SessionId}.", prompt.SessionId);
            return null;
        }
    }

    /// <summary>
    /// Serves one connected Consent app: writes <c>consent.prompt</c> and reads the
    /// <c>consent.decision</c> for the same session. The prompt's own expiry is enforced by the
    /// app; the wait here ends with the caller's token. A closed pipe or a malformed answer throws.
    /// </summary>
    public async Task<ConsentPromptResult> ServeAsync(Stream pipe, ConsentIpcPayload prompt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        ArgumentNullException.ThrowIfNull(prompt);

        await ConsentFrameCodec.WriteAsync(pipe, ConsentIpcMessageTypes.ConsentPrompt, prompt, cancellationToken)
            .ConfigureAwait(false);
        var envelope = await ConsentFrameCodec.ReadAsync(pipe, cancellationToken).ConfigureAwait(false)
            ?? throw new IOException("Consent app closed the pipe before a decision.");

        var answer = envelope.Payload!;
        if (!string.Equals(envelope.Type, ConsentIpcMessageTypes.ConsentDecision, StringComparison.Ordinal)
            || answer.SessionId != prompt.SessionId
            || answer.DecidedAt is not { } decidedAt
            || answer.Decision is not (SessionConsentDecisions.Accepted or SessionConsentDecisions.Declined or SessionConsentDecisions.Expired))
        {
            throw new InvalidDataException($"Rejected consent answer '{envelope.Type}' for session_id {prompt.SessionId}.");
        }

        _logger.LogInformation("Consent decision {Decision} for session_id {SessionId}.", answer.Decision, prompt.SessionId);
        return new ConsentPromptResult(answer.Decision, decidedAt);
    }

    /// <summary>
    /// ACL for a per-session pipe: NETWORK denied, SYSTEM full control, and read/write for the
    /// interactive user's SID (lab mode adds BUILTIN\Users). With no user SID and no lab mode the
    /// pipe is refused, unless the caller allows a SYSTEM-only ACL for an unattended console.
    /// </summary>
    public static bool TryBuildPipeSecurity(
        SecurityIdentifier? userSid,
        bool lab,
        out PipeSecurity pipeSecurity,
        out string refusal,
        bool allowSystemOnlyAcl = false)
    {
        pipeSecurity = new PipeSecurity();
        refusal = string.Empty;
        if (userSid is null && !lab && !allowSystemOnlyAcl)
        {
            refusal = "no interactive user session";
            return false;
        }

        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        if (userSid is not null)
        {
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                userSid,
                PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize,
                AccessControlType.Allow));
        }

        if (lab)
        {
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize,
                AccessControlType.Allow));
        }

        return true;
    }
}
