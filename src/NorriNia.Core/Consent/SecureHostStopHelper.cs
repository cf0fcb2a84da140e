namespace NorriNia.Core.Consent;

/// <summary>Ends SecureHost after <c>securehost.stop</c>: wait briefly, then terminate.</summary>
public static class SecureHostStopHelper
{
    /// <summary>
    /// Waits up to <see cref="SecureHostPipe.StopWaitTimeout"/> for the process to exit and
    /// terminates it otherwise. True when it exited by itself; false when it was terminated or its
    /// handle was already closed.
    /// </summary>
    public static bool WaitThenTerminate(LaunchedProcess launched)
    {
        try
        {
            if (launched.WaitForExit(SecureHostPipe.StopWaitTimeout))
            {
                return true;
            }

            launched.Terminate();
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }
}
