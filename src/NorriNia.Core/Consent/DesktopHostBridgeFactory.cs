using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace NorriNia.Core.Consent;

/// <summary>
/// Creates a per‑consent-session named pipe, waits for the signed
/// UserDesktopHost to connect, and validates the connecting PID.
///
/// The cross-process boundary is one named pipe per
/// <c>session_id</c>. The pipe is created with a
/// <see cref="PipeSecurity"/> restricted to SYSTEM + the consent user's
/// SID. The host is launched via <see cref="IDesktopHostProcessLauncher"/>;
/// the PID-bind step records the actual connecting PID and rejects a
/// non-matching peer before any consent traffic flows.
/// </summary>
public sealed class DesktopHostBridgeFactory : IDesktopHostBridgeFactory
{
    private readonly IDesktopHostProcessLauncher _launcher;
    private readonly IConsentSessionEnvironment _session;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Gateway‑side executable resolver. Production services resolve the
    /// signed UserDesktopHost.exe adjacent to the running gateway binary;
    /// tests can override this to point at a synthetic script.
    /// </summary>
    private readonly Func<string> _resolveExecutable;

    /// <summary>
    /// When true and the gateway is not running in Session 0, the pipe ACL
    /// is built in lab mode, which may allow local <c>BUILTIN\Users</c>.
    /// </summary>
    private readonly bool _allowLabBuiltinUsersAcl;

    private readonly INamedPipeClientProcessIdReader _clientProcessIdReader;
    private readonly IUnattendedAccessPolicy _unattended;

    public DesktopHostBridgeFactory(
        IDesktopHostProcessLauncher launcher,
        IConsentSessionEnvironment sessionEnvironment,
        ILoggerFactory loggerFactory,
        Func<string>? resolveExecutable = null,
        bool allowLabBuiltinUsersAcl = false,
        INamedPipeClientProcessIdReader? clientProcessIdReader = null,
        IUnattendedAccessPolicy? unattended = null)
    {
        _unattended = unattended ?? DisabledUnattendedAccessPolicy.Instance;
        _launcher = launcher;
        _session = sessionEnvironment;
        _loggerFactory = loggerFactory;
        _resolveExecutable = resolveExecutable ?? DesktopHostProcessLauncher.ResolveDesktopHostExecutablePath;
        _allowLabBuiltinUsersAcl = allowLabBuiltinUsersAcl;
        _clientProcessIdReader = clientProcessIdReader ?? new Win32NamedPipeClientProcessIdReader();
    }

    /// <summary>
    /// Returns null on any refusal or failure; throws only when the caller's token is cancelled.
    /// </summary>
    public async Task<IDesktopHostBridge?> TryStartAsync(
        Guid sessionId,
        CancellationToken cancellationToken)
    {
        var logger = _loggerFactory.CreateLogger<PipeDesktopHostBridge>();
        // An empty session ID would give every session the same pipe name.
        if (sessionId == Guid.Empty)
        {
            logger.LogWarning("DesktopHost bridge rejected: empty session_id.");
            return null;
        }

        var pipeName = DesktopHostPipe.PipeNameForSession(sessionId);

        var lab = false;
        var session0Lab = false;
        try
        {
            // Outside Session 0 lab mode follows the constructor flag; inside Session 0 only the
            // system-only ACL path can apply, and even then only if the unattended policy allows
            // it for this user SID.
            if (_session.GetCurrentProcessSessionId() != 0)
                lab = _allowLabBuiltinUsersAcl;
            else
                session0Lab = true;
        }
        catch
        {
            // Local static checks must not fail the happy path.
        }

        var userSid = _session.TryGetActiveUserSid();
        // With no usable ACL the pipe is never created and no host is launched.
        if (!ConsentPromptService.TryBuildPipeSecurity(
                userSid,
                lab,
                out var pipeSecurity,
                out var refusal,
                session0Lab && UnattendedConsoleSession.AllowSystemOnlyAcl(userSid, _unattended)))
        {
            logger.LogWarning(
                "DesktopHost pipe ACL unavailable for session_id {SessionId}: {Reason}.",
                sessionId,
                refusal);
            return null;
        }

        NamedPipeServerStream? pipe = null;
        LaunchedProcess? launched = null;

        try
        {
            // A single server instance means a second process cannot open another instance under
            // the same session's pipe name while this one exists.
            pipe = NamedPipeServerStreamAcl.Create(
                pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                inBufferSize: 64 * 1024,
                outBufferSize: 64 * 1024,
                pipeSecurity);

            var resolvedExe = _resolveExecutable();
            launched = await _launcher
                .LaunchAsync(pipeName, sessionId, resolvedExe, cancellationToken)
                .ConfigureAwait(false);
            if (launched is null)
            {
                logger.LogWarning(
                    "DesktopHost launch failed for session_id {SessionId}.",
                    sessionId);
                // The launcher returned no process, so only the pipe needs releasing here.
                pipe.Dispose();
                return null;
            }

            // The linked source bounds the wait by DesktopHostPipe.ConnectTimeout while still
            // honouring the caller's token, so a host that never connects does not hold the
            // session open.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            connectCts.CancelAfter(DesktopHostPipe.ConnectTimeout);
            await pipe.WaitForConnectionAsync(connectCts.Token).ConfigureAwait(false);

            // Stays zero in the log when the reader fails, since the out value is not trusted
            // then.
            uint clientPid = 0;
            // The pipe accepts any local process that the ACL admits, so the peer's PID must equal
            // the launched process's PID; a reader failure or mismatch kills the launched host and
            // returns null before any consent traffic is read.
            if (!_clientProcessIdReader.TryRead(pipe, out clientPid)
                || clientPid != (uint)launched.ProcessId)
            {
                logger.LogWarning(
                    "DesktopHost PID-bind failed for session_id {SessionId}: clientPid={ClientPid} launchedPid={LaunchedPid}.",
                    sessionId,
                    clientPid,
                    launched.ProcessId);
                TryKillAndDispose(launched);
                launched = null;
                pipe.Dispose();
                pipe = null;
                return null;
            }

            logger.LogInformation(
                "DesktopHost connected for session_id {SessionId} pid={Pid}.",
                sessionId,
                launched.ProcessId);

            // Ownership of the pipe and process passes to the bridge here; nulling the locals
            // keeps the catch blocks below from killing or disposing what the returned bridge now
            // owns.
            var bridge = new PipeDesktopHostBridge(sessionId, pipe, launched, logger);
            pipe = null;
            launched = null;
            bridge.StartReadLoop();
            return bridge;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            TryKillAndDispose(launched);
            pipe?.Dispose();
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "DesktopHost bridge start failed for session_id {SessionId}.",
                sessionId);
            TryKillAndDispose(launched);
            pipe?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Each step is guarded on its own so a process that already exited does not stop its handle
    /// from being disposed.
    /// </summary>
    private static void TryKillAndDispose(LaunchedProcess? launched)
    {
        if (launched is null) return;
        try { launched.Terminate(1); } catch { /* process already gone */ }
        try { launched.Dispose(); } catch { /* handle already closed */ }
    }
}
