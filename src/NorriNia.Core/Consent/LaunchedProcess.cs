/*
 * Holds a native process handle and an optional kill-on-close job for a launched child. Callers
 * get a PID to match against, a bounded wait for exit, and a terminate that acts only on its first
 * call. Test doubles make no native calls; they fake the running state with a flag that Terminate
 * clears. Once EnableKillOnCloseJob has attached a job, Terminate kills through that job, and
 * Dispose disposes it and marks terminate as already used. Terminate and Dispose are each guarded
 * by an interlocked flag, so repeated calls do nothing.
 */
using System.Runtime.InteropServices;
using NorriNia.Core.Jobs;

namespace NorriNia.Core.Consent;

/// <summary>
/// Обертка над launched процессом: чтобы bridge мог проверить <see cref="LaunchedProcess.ProcessId"/>
/// и при необходимости вызвать <see cref="LaunchedProcess.Terminate"/>.
/// </summary>
public sealed class LaunchedProcess : IDisposable
{
    /// <summary>
    /// WaitForSingleObject returns this when the handle is signaled, meaning the process has
    /// exited; a timeout or failure returns a different value.
    /// </summary>
    private const uint WAIT_OBJECT_0 = 0;

    /// <summary>
    /// Zero for test doubles, and zeroed again once Dispose has closed it.
    /// </summary>
    private nint _handle;
    /// <summary>
    /// Set only when EnableKillOnCloseJob succeeds; while it is set, Terminate uses the job instead
    /// of TerminateProcess.
    /// </summary>
    private WindowsJobObject? _job;
    private readonly Action? _onTerminate;
    private readonly bool _isTestDouble;
    /// <summary>
    /// Only used by doubles: WaitForExit returns the opposite of this value, and Terminate clears
    /// it.
    /// </summary>
    private bool _testDoubleStillRunning;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked.Exchange so that only the first Terminate call acts;
    /// Dispose also sets it when a job exists.
    /// </summary>
    private int _terminateOnce;
    private int _disposed;

    /// <summary>
    /// Takes ownership of the handle, which Dispose closes. The private constructor runs first,
    /// then the checks reject a zero handle or a PID of 0 or less.
    /// </summary>
    public LaunchedProcess(nint processHandle, int processId)
        : this(processHandle, processId, isTestDouble: false, onTerminate: null, testDoubleStillRunning: false)
    {
        if (processHandle == nint.Zero)
        {
            throw new ArgumentException("Process handle must be non-zero.", nameof(processHandle));
        }

        if (processId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(processId));
        }
    }

    private LaunchedProcess(
        nint processHandle,
        int processId,
        bool isTestDouble,
        Action? onTerminate,
        bool testDoubleStillRunning)
    {
        _handle = processHandle;
        ProcessId = processId;
        _isTestDouble = isTestDouble;
        _onTerminate = onTerminate;
        _testDoubleStillRunning = testDoubleStillRunning;
    }

    /// <summary>
    /// Test double for unit tests: PID-bind/handshake verification without a real process.
    /// The PID value is conventional; it must be > 0.
    /// </summary>
    public static LaunchedProcess CreateTestDouble(int processId, Action? onTerminate = null)
    {
        if (processId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(processId));
        }

        return new LaunchedProcess(
            processHandle: 0,
            processId: processId,
            isTestDouble: true,
            onTerminate: onTerminate,
            testDoubleStillRunning: false);
    }

    /// <summary>Double whose <see cref="WaitForExit"/> returns false until <see cref="Terminate"/>.</summary>
    public static LaunchedProcess CreateTestDoubleThatDoesNotExit(int processId, Action? onTerminate = null)
    {
        if (processId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(processId));
        }

        return new LaunchedProcess(
            processHandle: 0,
            processId: processId,
            isTestDouble: true,
            onTerminate: onTerminate,
            testDoubleStillRunning: true);
    }

    public int ProcessId { get; }

    /// <summary>Diagnostics/tests: number of effective <see cref="Terminate"/> calls (at most 1).</summary>
    public int TerminateCallCount { get; private set; }

    /// <summary>
    /// Ждёт завершения процесса; после <see cref="Dispose"/> бросает <see cref="ObjectDisposedException"/>.
    /// </summary>
    public bool WaitForExit(TimeSpan timeout)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);

        if (_isTestDouble)
        {
            return !_testDoubleStillRunning;
        }

        if (_handle == nint.Zero)
        {
            return true;
        }

        var ms = timeout.TotalMilliseconds;
        // Clamps to the range 0 to int.MaxValue ms before the uint cast, which truncates any
        // fraction. A negative timeout becomes a single check with no wait, and a huge one stays
        // below INFINITE; for example, 2.5 s becomes 2500.
        var waitMs = (uint)Math.Clamp(ms, 0, int.MaxValue);
        // A timeout or a failure is reported as not exited.
        return WaitForSingleObject(_handle, waitMs) == WAIT_OBJECT_0;
    }

    public void EnableKillOnCloseJob()
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);

        // Does nothing for doubles, for a zero handle, or when a job is already attached, so
        // repeated calls keep the first job.
        if (_isTestDouble || _job is not null || _handle == nint.Zero)
        {
            return;
        }

        var job = WindowsJobObject.Create(killOnClose: true);
        try
        {
            job.AssignProcessHandle(_handle);
            _job = job;
        }
        catch
        {
            // If assignment fails, the job is disposed and the exception is swallowed, leaving the
            // process without a job; Terminate then falls back to TerminateProcess.
            job.Dispose();
        }
    }

    /// <summary>
    /// Однократно завершает процесс через job или <see cref="TerminateProcess(nint, uint)"/>; ошибки подавляются.
    /// </summary>
    public void Terminate(uint exitCode = 1)
    {
        if (Interlocked.Exchange(ref _terminateOnce, 1) != 0)
        {
            return;
        }

        // Only the caller that won the exchange gets here, so the count never goes above 1.
        TerminateCallCount++;
        // The callback runs for real processes and doubles alike. It sits outside the try below,
        // so its exceptions reach the caller, and the flag is already set.
        _onTerminate?.Invoke();

        if (_isTestDouble)
        {
            _testDoubleStillRunning = false;
            return;
        }

        try
        {
            // With a job attached, only the job is used; a Win32Exception from it is swallowed and
            // TerminateProcess is not tried.
            if (_job is not null)
            {
                try
                {
                    _job.Terminate(exitCode);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }

                return;
            }

            if (_handle != nint.Zero && !TerminateProcess(_handle, exitCode))
            {
                // The error code is read and discarded, so a failed TerminateProcess is ignored.
                _ = Marshal.GetLastWin32Error();
            }
        }
        catch
        {
            // best‑effort
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        if (_isTestDouble)
        {
            return;
        }

        if (_job is not null)
        {
            // Marks terminate as used before the job is disposed, so a later Terminate call
            // returns without touching the disposed job.
            Interlocked.Exchange(ref _terminateOnce, 1);
            try
            {
                _job.Dispose();
            }
            catch
            {
            }

            _job = null;
        }

        // The process handle is closed after the job and then zeroed.
        if (_handle != nint.Zero)
        {
            _ = CloseHandle(_handle);
            _handle = nint.Zero;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool TerminateProcess(nint hProcess, uint uExitCode);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool CloseHandle(nint hObject);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);
}
