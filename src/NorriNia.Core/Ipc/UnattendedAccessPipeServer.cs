using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Consent;
using Microsoft.Extensions.Logging;

namespace NorriNia.Core.Ipc;

/// <summary>
/// SYSTEM-hosted named pipe the helper reads the unattended flag from. One command per
/// connection; two concurrent server instances so a slow client never stalls the next
/// helper query. Handling a client never throws — a dropped/garbage client is contained
/// per connection and the accept loop keeps running.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class UnattendedAccessPipeServer
{
    private const int MaxInstances = 2;

    private readonly IUnattendedAccessSettings _settings;
    private readonly IRemoteAssistMediaController _media;
    private readonly IUnattendedAccessClientAuthorizer _authorizer;
    private readonly ILogger _logger;

    public UnattendedAccessPipeServer(
        IUnattendedAccessSettings settings,
        IRemoteAssistMediaController media,
        IUnattendedAccessClientAuthorizer authorizer,
        ILogger logger)
    {
        _settings = settings;
        _media = media;
        _authorizer = authorizer;
        _logger = logger;
    }

    public async Task RunAsync(CancellationToken stoppingToken)
    {
        // One idle instance stays alive across iterations: closing-and-recreating on
        // every request left a window with zero instances, so a connect landing in that
        // window failed. Two instances let the next client connect without waiting for
        // the swap.
        NamedPipeServerStream? next = null;
        bool listeningLogged = false;

        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = next ?? CreateServerStream(firstInstance: true);
                next = null;
                if (!listeningLogged)
                {
                    _logger.LogInformation("Unattended access pipe listening on {PipeName}.", UnattendedAccessPipe.PipeName);
                    listeningLogged = true;
                }

                // Only after a client connects is the second instance created, so an idle instance
                // always exists while this one serves. Later instances omit FirstPipeInstance
                // because the name is already held by this process.
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                next = CreateServerStream(firstInstance: false);

                await ServeClientAsync(pipe, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                break; // service stopping
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException)
            {
                // A pipe client dropped / sent a malformed envelope / overran the cap —
                // invalid input, contained to this connection by design.
                _logger.LogDebug(ex, "Unattended access pipe client dropped.");
            }
            catch (Exception ex)
            {
                // Anything else (pipe create / wait / swap) — a transient OS-level pipe
                // failure must not kill the access path, let alone the service host.
                // Log it loudly, back off one second, and rebuild the pipe.
                _logger.LogWarning(ex, "Unattended access pipe accept/serve failed; retrying.");
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
            }
            finally
            {
                // Disposal runs on every path, including a client that was rejected or dropped, so
                // a half-served instance never counts against the limit of MaxInstances.
                pipe?.Dispose();
            }
        }

        // The spare instance created after the last connection is never served once the loop
        // exits, so it is released here.
        next?.Dispose();
    }

    public UnattendedAccessIpcPayload Handle(UnattendedAccessIpcEnvelope request, string changedBy)
    {
        if (string.Equals(request.Type, "unattended.get", StringComparison.Ordinal))
        {
            return State("ok");
        }

        if (!string.Equals(request.Type, "unattended.set", StringComparison.Ordinal) ||
            request.Payload is null)
        {
            return State("failed");
        }

        bool enable = request.Payload.Enabled;
        // Only the off-to-on transition is blocked during a live session. Disabling, and
        // re-enabling when already on, still pass through.
        if (enable && !_settings.IsEnabled && _media.IsMediaActive)
        {
            // The invariant holds regardless of the caller: changes never take effect
            // while a session is live.
            _logger.LogWarning("Refusing to enable unattended access while a Remote Assist session is active ({ChangedBy}).", changedBy);
            return State("rejected_session_active");
        }

        // A no-op request returns ok without calling TrySet or writing an audit line, so repeated
        // identical sets leave no audit trail.
        if (enable == _settings.IsEnabled)
        {
            return State("ok");
        }

        // When TrySet fails, nothing is audited, and the returned state reports the unchanged
        // flag.
        if (!_settings.TrySet(enable, changedBy))
        {
            return State("failed");
        }

        // The audit line is best-effort; a false return is logged, never fatal — the
        // flag itself already changed.
        if (!ConsentAudit.TryAppendSettingChange(enable, changedBy))
        {
            _logger.LogWarning("Unattended access audit line could not be written.");
        }

        return State("ok");
    }

    /// <summary>
    /// Explicit DACL for the pipe: deny NETWORK outright (NO_REMOTE_CLIENTS as a hard
    /// ACE, not just a pipe-mode flag), full control for SYSTEM and the built-in
    /// Administrators, read/write + synchronize for interactive users — never let the
    /// default creator ACL decide. Per-client authorization stays on top of this.
    /// </summary>
    public static PipeSecurity BuildPipeSecurity()
    {
        var acl = new PipeSecurity();
        // Deny entries are evaluated before allow entries, so a network logon is refused even if
        // it also holds an allowed SID such as Administrators.
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        // Interactive users get no Create rights, so they can connect as clients but cannot add
        // server instances of this pipe.
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        return acl;
    }

    private UnattendedAccessIpcPayload State(string result)
    {
        // The reported flag is read after any change, so the caller always sees the current value
        // rather than the one it asked for.
        return new UnattendedAccessIpcPayload { Enabled = _settings.IsEnabled, Result = result };
    }

    private async Task ServeClientAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // A single deadline covers both the read and the write, so a client that stalls either
        // direction frees this instance once RequestTimeout elapses; the resulting cancellation is
        // caught by the accept loop as a dropped client.
        linked.CancelAfter(UnattendedAccessPipe.RequestTimeout);

        var request = await UnattendedAccessFrameCodec.ReadAsync(pipe, linked.Token).ConfigureAwait(false);
        // A null result is treated as a client that sent no usable request; the connection is
        // closed without a reply.
        if (request is null)
        {
            return;
        }

        UnattendedAccessIpcPayload response;
        // Authorization happens after the frame is read, so the identity check runs against a
        // client that has actually written to the pipe.
        if (_authorizer.TryAuthorize(pipe, out var changedBy, out var rejection))
        {
            response = Handle(request, changedBy);
        }
        else
        {
            // Only refused change requests are flagged. Unauthorized *readers* are
            // expected traffic and stay silent.
            if (string.Equals(request.Type, "unattended.set", StringComparison.Ordinal))
            {
                // changedBy is whatever the authorizer produced on rejection and may not be a
                // verified identity.
                _logger.LogWarning("Unattended access change refused: {Reason} ({ChangedBy}).", rejection, changedBy);
            }
            // Rejected clients still receive the current flag value along with the rejection
            // result.
            response = State("rejected_not_allowed");
        }
        await UnattendedAccessFrameCodec.WriteAsync(pipe, "unattended.state", response, linked.Token).ConfigureAwait(false);
    }

    private static NamedPipeServerStream CreateServerStream(bool firstInstance)
    {
        return NamedPipeServerStreamAcl.Create(
            UnattendedAccessPipe.PipeName,
            PipeDirection.InOut,
            MaxInstances,
            PipeTransmissionMode.Byte,
            // FirstPipeInstance squats the name: a second create while an instance
            // exists fails — no spoofed server can be stood up later.
            firstInstance ? PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance : PipeOptions.Asynchronous,
            4 + UnattendedAccessPipe.MaxFrameBytes,
            4 + UnattendedAccessPipe.MaxFrameBytes,
            BuildPipeSecurity(),
            HandleInheritability.None);
    }
}
