namespace NorriNia.DesktopHost.Input;

/// <summary>Observer remote mouse button identifiers.</summary>
internal enum LabMouseButton
{
    Left,
    Right,
    Middle,
}

/// <summary>Base type for observer input events received over the data channel.</summary>
internal abstract record LabInputEvent;

/// <summary>Text to paste into the exam client clipboard.</summary>
internal sealed record LabClipboardTextEvent(string Text) : LabInputEvent;

/// <summary>Chat text from the teacher.</summary>
internal sealed record LabChatEvent(string Text) : LabInputEvent;

/// <summary>Types text into the focused control via KEYEVENTF_UNICODE.</summary>
internal sealed record LabTypeTextEvent(string Text) : LabInputEvent;

/// <summary>Named remote command (whitelisted).</summary>
internal sealed record LabCommandEvent(string Name) : LabInputEvent;

/// <summary>Absolute cursor move in student virtual-desktop pixels.</summary>
internal sealed record LabMouseMoveEvent(int X, int Y) : LabInputEvent;

/// <summary>Mouse button press or release.</summary>
internal sealed record LabMouseButtonEvent(bool Down, LabMouseButton Button) : LabInputEvent;

/// <summary>Mouse wheel scroll.</summary>
internal sealed record LabMouseWheelEvent(int Delta, bool Horizontal) : LabInputEvent;

/// <summary>Keyboard key (virtual key and/or hardware scan code).</summary>
internal sealed record LabKeyEvent(
        bool Down,
        string? NormalizedKey,
        int? VirtualKey,
        int? ScanCode,
        bool Ctrl,
        bool Alt,
        bool Shift,
        bool Meta,
        bool Extended) : LabInputEvent;

/// <summary>
/// Only the widths 1280, 1920, 2560 or 3840 reach this record; the parser rejects all others.
/// </summary>
internal sealed record LabQualitySetEvent(int MaxWidth) : LabInputEvent;

/// <summary>
/// Token is a long, but the parser only accepts values from 0 to int.MaxValue. RttMs and QueueMs
/// may be -1, and LossPerMille runs from 0 to 1000.
/// </summary>
internal sealed record LabNetFeedbackEvent(
        long Token,
        int IntervalMs,
        int RecvKbps,
        int LossPerMille,
        int RttMs,
        int QueueMs) : LabInputEvent;

internal sealed record LabMonitorsQueryEvent : LabInputEvent;

/// <summary>
/// Index is always from 0 to 3 when it comes from the parser.
/// </summary>
internal sealed record LabMonitorSelectEvent(int Index) : LabInputEvent;

internal sealed record LabSasRequestEvent : LabInputEvent;

internal sealed record LabElevationRequestEvent(string Username, string Domain, string Password) : LabInputEvent
{
    /// <summary>
    /// Hides the password from the compiler-generated ToString, so logging this record prints only
    /// "***" for it.
    /// </summary>
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        // A separator is needed only when the base record printed members of its own.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Username = ").Append(Username);
        builder.Append(", Domain = ").Append(Domain);
        builder.Append(", Password = ***");
        // Returning true tells the caller that members were written.
        return true;
    }
}
