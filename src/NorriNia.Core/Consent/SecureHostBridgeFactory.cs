/*
 * Starts a SecureHost child for a session and returns a connected bridge, or null when any check
 * fails. The session's pipe is created with the built ACL before launch, so it already exists when
 * the child connects; the connection is then awaited under ConnectTimeout. The connecting client's
 * PID must equal the launched PID, and the first frame must be a hello that echoes the session id
 * and this agent's PID; only then is the ack sent. On failure the child is terminated and disposed
 * and the pipe closed. Caller cancellation is rethrown; other errors are logged and return null.
 */
using System.IO.Pipes;
using System.Security.Principal;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Jobs;
using NorriNia.SecureHost.Ipc;
using Microsoft.Extensions.Logging;

namespace NorriNia.Core.Consent;

/// <summary>
/// Реализация <see cref="ISecureHostBridgeFactory"/> через named pipe + ACL + PID-bind.
///
/// Порядок:
/// <list type="number">
///   <item><description>Построить ACL для пайпа.</description></item>
///   <item><description>Создать <c>NamedPipeServerStream(InOut)</c> с этим ACL.</description></item>
///   <item><description>Вычислить <c>parentPid</c> (по умолчанию PID текущего процесса агента).</description></item>
///   <item><description>Запустить SecureHost через launcher.</description></item>
///   <item><description>Дочитать PID подключившегося клиента и сверить с launched PID.</description></item>
///   <item><description>Прочитать Hello в пределах тайм-аута подключения; проверить <c>session_id</c> и <c>parent_pid</c>.</description></item>
///   <item><description>Отправить Hello-ACK и обернуть в <see cref="PipeSecureHostBridge"/>.</description></item>
/// </list>
/// </summary>
public sealed class SecureHostBridgeFactory : ISecureHostBridgeFactory
{
    private readonly ISecureHostProcessLauncher _launcher;
    private readonly ILoggerFactory _loggerFactory;
    private readonly Func<string> _resolveExecutable;
    private readonly INamedPipeClientProcessIdReader _clientProcessIdReader;
    private readonly Func<int> _parentPid;
    private readonly Func<SecurityIdentifier?> _interactiveUserSid;
    private readonly Func<PipeSecurity> _buildPipeSecurity;
    private readonly IUnattendedAccessPolicy _unattended;

    public SecureHostBridgeFactory(
        ISecureHostProcessLauncher launcher,
        ILoggerFactory loggerFactory,
        Func<string>? resolveExecutable = null,
        INamedPipeClientProcessIdReader? clientProcessIdReader = null,
        Func<int>? parentPid = null,
        Func<SecurityIdentifier?>? interactiveUserSid = null,
        Func<PipeSecurity>? buildPipeSecurity = null,
        IUnattendedAccessPolicy? unattended = null)
    {
        // Each optional dependency falls back to a production default, so tests can replace single
        // pieces such as PID reading or the ACL.
        _unattended = unattended ?? DisabledUnattendedAccessPolicy.Instance;
        _launcher = launcher;
        _loggerFactory = loggerFactory;
        _resolveExecutable = resolveExecutable ?? SecureHostProcessLauncher.ResolveSecureHostExecutablePath;
        _clientProcessIdReader = clientProcessIdReader ?? new Win32NamedPipeClientProcessIdReader();
        _parentPid = parentPid ?? ResolveParentAgentPid;
        _interactiveUserSid = interactiveUserSid ?? ResolveInteractiveUserSid;
        _buildPipeSecurity = buildPipeSecurity ?? SecureHostPipeAcl.Build;
    }

    public async Task<ISecureHostBridge?> TryStartAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var logger = _loggerFactory.CreateLogger<PipeSecureHostBridge>();
        if (sessionId == Guid.Empty)
        {
            logger.LogWarning("SecureHost bridge rejected: empty session_id.");
            return null;
        }

        // Computed once: the same parentPid is passed to the child and later required in its
        // hello.
        var pipeName = SecureHostPipe.PipeNameForSession(sessionId);
        var pipeSecurity = _buildPipeSecurity();
        var parentPid = _parentPid();

        NamedPipeServerStream? pipe = null;
        LaunchedProcess? launched = null;
        try
        {
            // With maxNumberOfServerInstances set to 1, no second server with this name can be
            // created while this one is open; that failure lands in the general catch.
            pipe = NamedPipeServerStreamAcl.Create(
                pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                inBufferSize: 4 + SecureHostPipe.MaxFrameBytes,
                outBufferSize: 4 + SecureHostPipe.MaxFrameBytes,
                pipeSecurity,
                HandleInheritability.None);

            var exePath = _resolveExecutable();
            launched = await _launcher
                .LaunchAsync(pipeName, sessionId, parentPid, exePath, cancellationToken)
                .ConfigureAwait(false);

            // A null from the launcher leaves no process to kill, so only the pipe is released.
            if (launched is null)
            {
                logger.LogWarning("SecureHost launch failed for session_id {SessionId}.", sessionId);
                pipe.Dispose();
                return null;
            }

            using var connectCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // This one token limits the connection wait, the hello read and the ack write
            // together.
            connectCts.CancelAfter(SecureHostPipe.ConnectTimeout);
            // If the timeout fires, the caller's token is not cancelled, so the first catch does
            // not match; the general catch kills the child and returns null.
            await pipe.WaitForConnectionAsync(connectCts.Token).ConfigureAwait(false);

            // Rejects the connection when the PID read fails or a process other than the launched
            // one connected, and kills the launched child.
            if (!_clientProcessIdReader.TryRead(pipe, out var clientPid) || clientPid != launched.ProcessId)
            {
                logger.LogWarning(
                    "SecureHost PID-bind failed for session_id {SessionId}: clientPid={ClientPid} launchedPid={LaunchedPid}.",
                    sessionId,
                    clientPid,
                    launched.ProcessId);
                TryKillAndDispose(launched);
                launched = null;
                pipe.Dispose();
                pipe = null;
                return null;
            }

            var hello = await SecureHostFrameCodec.ReadAsync(pipe, connectCts.Token).ConfigureAwait(false);
            // The type must match exactly under ordinal comparison, and the payload must echo both
            // the session id and the parentPid passed at launch.
            if (hello is null
                || !string.Equals(hello.Type, "securehost.hello", StringComparison.Ordinal)
                || hello.Payload is null
                || hello.Payload.SessionId != sessionId
                || hello.Payload.ParentPid != parentPid)
            {
                logger.LogWarning(
                    "SecureHost Hello handshake failed for session_id {SessionId}.",
                    sessionId);
                TryKillAndDispose(launched);
                launched = null;
                pipe.Dispose();
                pipe = null;
                return null;
            }

            // The ack carries only the session id.
            await SecureHostFrameCodec
                .WriteAsync(
                    pipe,
                    "securehost.hello_ack",
                    new SecureHostIpcPayload { SessionId = sessionId },
                    connectCts.Token)
                .ConfigureAwait(false);

            logger.LogInformation(
                "SecureHost connected for session_id {SessionId} pid={Pid}.",
                sessionId,
                launched.ProcessId);

            var bridge = new PipeSecureHostBridge(sessionId, pipe, launched, logger, _interactiveUserSid, _unattended);
            // Владение pipe и launched переходит к bridge.
            pipe = null;
            launched = null;
            // The read loop starts only after the handshake, so the bridge never sees the hello or
            // the ack frames.
            bridge.StartReadLoop();
            return bridge;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancellation is rethrown, after cleanup; a connect timeout
            // falls through to the general catch.
            TryKillAndDispose(launched);
            pipe?.Dispose();
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "SecureHost bridge start failed for session_id {SessionId}.", sessionId);
            TryKillAndDispose(launched);
            pipe?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// The default parent PID is this agent process's own id, which the child must echo in its
    /// hello.
    /// </summary>
    private static int ResolveParentAgentPid() => Environment.ProcessId;

    private static SecurityIdentifier? ResolveInteractiveUserSid()
    {
        return WtsNative.TryGetActiveUserSid();
    }

    /// <summary>Kill + dispose без исключений.</summary>
    private static void TryKillAndDispose(LaunchedProcess? launched)
    {
        if (launched is null)
        {
            return;
        }

        try
        {
            // Goes through the kill-on-close job if one was attached, otherwise TerminateProcess;
            // the Dispose below then releases the job and handle.
            launched.Terminate();
        }
        catch
        {
        }

        try
        {
            launched.Dispose();
        }
        catch
        {
        }
    }
}
