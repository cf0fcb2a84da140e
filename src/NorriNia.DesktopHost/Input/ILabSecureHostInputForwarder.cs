namespace NorriNia.DesktopHost.Input;

/// <summary>
/// Route for viewer input while the secure desktop is shown: the SecureHost injects it, so only a
/// mouse move and the left button go through, in absolute 0..65535 coordinates. Each call returns
/// whether the SecureHost acknowledged the input.
/// </summary>
internal interface ILabSecureHostInputForwarder
{
    bool TryForwardMouseMove(int absX, int absY);

    bool TryForwardMouseButton(bool down, int? absX, int? absY);

    /// <summary>Ack reasons counted so far, for diagnostics logs.</summary>
    string FormatAckReasonTallies();
}
