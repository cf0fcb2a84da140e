using System.Runtime.InteropServices;
using NorriNia.Contracts.Wss;
using NorriNia.Contracts.Ipc;
using Microsoft.Extensions.Logging;

namespace NorriNia.DesktopHost.Input;

/// <summary>
/// Injects the viewer's input into the user's desktop through <c>SendInput</c>, the clipboard and
/// curated key commands. Input stays disarmed until the capture presence notice is shown and
/// needs the <c>input</c> scope. While the SecureHost owns the secure desktop, only a mouse move and
/// the left button go on through the secure-host forwarder; everything else is dropped.
/// Mouse coordinates are pixels of the captured monitor, placed through its geometry.
/// </summary>
internal sealed class LabInputController
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseMove = 0x0001;
    private const uint MouseLeftDown = 0x0002;
    private const uint MouseLeftUp = 0x0004;
    private const uint MouseRightDown = 0x0008;
    private const uint MouseRightUp = 0x0010;
    private const uint MouseMiddleDown = 0x0020;
    private const uint MouseMiddleUp = 0x0040;
    private const uint MouseWheel = 0x0800;
    private const uint MouseHWheel = 0x1000;
    private const uint MouseVirtualDesk = 0x4000;
    private const uint MouseAbsolute = 0x8000;
    private const uint KeyExtended = 0x0001;
    private const uint KeyUp = 0x0002;
    private const uint KeyUnicode = 0x0004;
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;
    private const uint CfUnicodeText = 13;
    private const uint GmemMoveable = 0x0002;
    private const ushort VkShift = 0x10;
    private const ushort VkControl = 0x11;
    private const ushort VkMenu = 0x12;
    private const ushort VkTab = 0x09;
    private const ushort VkEscape = 0x1B;
    private const ushort VkSnapshot = 0x2C;
    private const ushort VkLWin = 0x5B;

    private readonly IPrimaryMonitorGeometry _geometry;
    private readonly ILogger _logger;
    private readonly bool _inputScope;
    private readonly object _gate = new();
    private readonly HashSet<(ushort Vk, bool Extended)> _heldKeys = new();
    private readonly HashSet<LabMouseButton> _heldButtons = new();
    private ILabSecureHostInputForwarder? _forwarder;
    private bool _secureHostAttached;
    private bool _armed;
    private int _lastX;
    private int _lastY;

    public LabInputController(IPrimaryMonitorGeometry geometry, IReadOnlyList<string>? scopes, ILogger logger)
    {
        _geometry = geometry;
        _logger = logger;
        _inputScope = scopes?.Contains(SessionScopes.Input, StringComparer.Ordinal) == true;
    }

    /// <summary>The viewer asks for elevation: user, domain ("." for the local machine), password.</summary>
    public event Action<string, string, string>? ElevationRequested;

    /// <summary>The viewer asks for Ctrl+Alt+Del; the service decides.</summary>
    public event Action? SasRequested;

    public void SetSecureHostForwarder(ILabSecureHostInputForwarder forwarder)
    {
        lock (_gate)
        {
            _forwarder = forwarder;
        }
    }

    public void SetSecureHostAttached(bool attached)
    {
        ILabSecureHostInputForwarder? forwarder;
        lock (_gate)
        {
            if (_secureHostAttached == attached)
            {
                return;
            }

            _secureHostAttached = attached;
            forwarder = _forwarder;
        }

        // Keys and buttons held on the user's desktop are let go before the route changes.
        ReleaseHeld();
        _logger.LogInformation("Lab input secure-host route attached={Attached}.", attached);
        if (!attached && forwarder is not null && LabSecureHostInputDiag.IsEnabled())
        {
            _logger.LogInformation("Lab secure-host input acks: {Tallies}", forwarder.FormatAckReasonTallies());
        }
    }

    public void Arm(string reason)
    {
        lock (_gate)
        {
            _armed = true;
        }

        _logger.LogInformation("Lab input armed reason={Reason} input_scope={InputScope}.", reason, _inputScope);
    }

    public void Disarm(string reason)
    {
        lock (_gate)
        {
            if (!_armed)
            {
                return;
            }

            _armed = false;
        }

        ReleaseHeld();
        _logger.LogInformation("Lab input disarmed reason={Reason}.", reason);
    }

    /// <summary>Acts on one parsed viewer event. Chat, quality, feedback and monitor events belong to the peer.</summary>
    public void Handle(LabInputEvent evt)
    {
        bool secureHost;
        ILabSecureHostInputForwarder? forwarder;
        lock (_gate)
        {
            if (!_armed || !_inputScope)
            {
                return;
            }

            secureHost = _secureHostAttached;
            forwarder = _forwarder;
        }

        // SAS and elevation are requests to the service, not injected input: they go on while
        // the secure desktop is shown too.
        if (evt is LabSasRequestEvent)
        {
            SasRequested?.Invoke();
            return;
        }

        if (evt is LabElevationRequestEvent elevation)
        {
            ElevationRequested?.Invoke(elevation.Username, elevation.Domain, elevation.Password);
            return;
        }

        if (secureHost)
        {
            ForwardToSecureHost(evt, forwarder);
            return;
        }

        switch (evt)
        {
            case LabMouseMoveEvent move:
                MoveMouse(move.X, move.Y);
                break;
            case LabMouseButtonEvent button:
                PressButton(button.Button, button.Down);
                break;
            case LabMouseWheelEvent wheel:
                SendMouse(0, 0, unchecked((uint)wheel.Delta), wheel.Horizontal ? MouseHWheel : MouseWheel);
                break;
            case LabKeyEvent key:
                PressKey(key);
                break;
            case LabTypeTextEvent text:
                TypeText(text.Text);
                break;
            case LabClipboardTextEvent clip:
                SetClipboardText(clip.Text);
                break;
            case LabCommandEvent command:
                RunCommand(command.Name);
                break;
        }
    }

    /// <summary>Monitor pixels to the SecureHost's absolute 0..65535 axes.</summary>
    private static int ToAbsolute(int pixel, int extent) =>
        extent <= 1 ? 0 : (int)Math.Clamp(pixel * 65535L / (extent - 1), 0, 65535);

    private void ForwardToSecureHost(LabInputEvent evt, ILabSecureHostInputForwarder? forwarder)
    {
        if (forwarder is null)
        {
            return;
        }

        var (_, _, width, height) = _geometry.GetBounds();
        switch (evt)
        {
            case LabMouseMoveEvent move:
                lock (_gate)
                {
                    _lastX = move.X;
                    _lastY = move.Y;
                }

                forwarder.TryForwardMouseMove(ToAbsolute(move.X, width), ToAbsolute(move.Y, height));
                break;
            case LabMouseButtonEvent { Button: LabMouseButton.Left } button:
                int x, y;
                lock (_gate)
                {
                    x = _lastX;
                    y = _lastY;
                }

                forwarder.TryForwardMouseButton(button.Down, ToAbsolute(x, width), ToAbsolute(y, height));
                break;
            default:
                _logger.LogDebug("Lab input {Kind} dropped on the secure desktop.", evt.GetType().Name);
                break;
        }
    }

    private void MoveMouse(int x, int y)
    {
        var (left, top, width, height) = _geometry.GetBounds();
        var screenX = left + Math.Clamp(x, 0, width - 1);
        var screenY = top + Math.Clamp(y, 0, height - 1);
        lock (_gate)
        {
            _lastX = x;
            _lastY = y;
        }

        // Absolute moves are normalised over the whole virtual desktop, so any monitor is reachable.
        var vx = GetSystemMetrics(SmXVirtualScreen);
        var vy = GetSystemMetrics(SmYVirtualScreen);
        var vw = GetSystemMetrics(SmCxVirtualScreen);
        var vh = GetSystemMetrics(SmCyVirtualScreen);
        SendMouse(
            ToAbsolute(screenX - vx, vw),
            ToAbsolute(screenY - vy, vh),
            0,
            MouseMove | MouseAbsolute | MouseVirtualDesk);
    }

    private void PressButton(LabMouseButton button, bool down)
    {
        var flags = (button, down) switch
        {
            (LabMouseButton.Left, true) => MouseLeftDown,
            (LabMouseButton.Left, false) => MouseLeftUp,
            (LabMouseButton.Right, true) => MouseRightDown,
            (LabMouseButton.Right, false) => MouseRightUp,
            (LabMouseButton.Middle, true) => MouseMiddleDown,
            _ => MouseMiddleUp,
        };
        lock (_gate)
        {
            _ = down ? _heldButtons.Add(button) : _heldButtons.Remove(button);
        }

        SendMouse(0, 0, 0, flags);
    }

    private void PressKey(LabKeyEvent key)
    {
        ushort vk;
        var extended = key.Extended;
        if (key.NormalizedKey is { } name && LabInputKeyMap.TryGetVirtualKey(name, out var named, out var namedExtended))
        {
            vk = named;
            extended |= namedExtended;
        }
        else if (key.VirtualKey is { } explicitVk)
        {
            vk = (ushort)explicitVk;
        }
        else if (key.ScanCode is { } scan && LabInputKeyMap.TryResolveScanToVirtualKey(scan, out var viaScan))
        {
            vk = viaScan;
        }
        else
        {
            return;
        }

        var scanCode = key.ScanCode ?? (int)MapVirtualKey(vk, 0);
        extended |= scanCode > 0xFF;
        lock (_gate)
        {
            _ = key.Down ? _heldKeys.Add((vk, extended)) : _heldKeys.Remove((vk, extended));
        }

        SendKeys([KeyInput(vk, (ushort)(scanCode & 0xFF), (extended ? KeyExtended : 0) | (key.Down ? 0 : KeyUp))]);
    }

    private void TypeText(string text)
    {
        var inputs = new List<INPUT>(text.Length * 2);
        foreach (var unit in text)
        {
            inputs.Add(KeyInput(0, unit, KeyUnicode));
            inputs.Add(KeyInput(0, unit, KeyUnicode | KeyUp));
        }

        SendKeys(inputs.ToArray());
    }

    private void RunCommand(string name)
    {
        if (name == RemoteCommandWire.Lock)
        {
            if (!LockWorkStation())
            {
                _logger.LogWarning("LockWorkStation failed error={Error}.", Marshal.GetLastWin32Error());
            }

            return;
        }

        ushort[] chord = name switch
        {
            RemoteCommandWire.WinR => [VkLWin, 'R'],
            RemoteCommandWire.WinE => [VkLWin, 'E'],
            RemoteCommandWire.WinD => [VkLWin, 'D'],
            RemoteCommandWire.TaskManager => [VkControl, VkShift, VkEscape],
            RemoteCommandWire.AltTab => [VkMenu, VkTab],
            RemoteCommandWire.PrintScreen => [VkSnapshot],
            _ => [],
        };
        var inputs = new List<INPUT>(chord.Length * 2);
        foreach (var vk in chord)
        {
            inputs.Add(KeyInput(vk, 0, vk is VkLWin or VkSnapshot ? KeyExtended : 0));
        }

        for (var i = chord.Length - 1; i >= 0; i--)
        {
            inputs.Add(KeyInput(chord[i], 0, (chord[i] is VkLWin or VkSnapshot ? KeyExtended : 0) | KeyUp));
        }

        SendKeys(inputs.ToArray());
    }

    private void SetClipboardText(string text)
    {
        if (!OpenClipboard(IntPtr.Zero))
        {
            _logger.LogWarning("OpenClipboard failed error={Error}.", Marshal.GetLastWin32Error());
            return;
        }

        try
        {
            EmptyClipboard();
            var bytes = (text.Length + 1) * 2;
            var handle = GlobalAlloc(GmemMoveable, (nuint)bytes);
            if (handle == IntPtr.Zero)
            {
                return;
            }

            var target = GlobalLock(handle);
            if (target == IntPtr.Zero)
            {
                GlobalFree(handle);
                return;
            }

            Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
            Marshal.WriteInt16(target, text.Length * 2, 0);
            GlobalUnlock(handle);
            // On success the clipboard owns the memory; otherwise it is freed here.
            if (SetClipboardData(CfUnicodeText, handle) == IntPtr.Zero)
            {
                _logger.LogWarning("SetClipboardData failed error={Error}.", Marshal.GetLastWin32Error());
                GlobalFree(handle);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    private void ReleaseHeld()
    {
        (ushort Vk, bool Extended)[] keys;
        LabMouseButton[] buttons;
        lock (_gate)
        {
            keys = _heldKeys.ToArray();
            buttons = _heldButtons.ToArray();
            _heldKeys.Clear();
            _heldButtons.Clear();
        }

        if (keys.Length == 0 && buttons.Length == 0)
        {
            return;
        }

        SendKeys(keys.Select(k => KeyInput(k.Vk, 0, (k.Extended ? KeyExtended : 0) | KeyUp)).ToArray());
        foreach (var button in buttons)
        {
            PressButton(button, down: false);
        }
    }

    private void SendMouse(int dx, int dy, uint data, uint flags)
    {
        var input = new INPUT
        {
            Type = InputMouse,
            U = new InputUnion { Mouse = new MOUSEINPUT { Dx = dx, Dy = dy, MouseData = data, Flags = flags } },
        };
        Send([input]);
    }

    private void SendKeys(INPUT[] inputs)
    {
        if (inputs.Length > 0)
        {
            Send(inputs);
        }
    }

    private void Send(INPUT[] inputs)
    {
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        // A blocked SendInput (UIPI, secure desktop) is logged, never retried.
        if (sent != inputs.Length)
        {
            _logger.LogDebug("SendInput injected {Sent}/{Count} error={Error}.", sent, inputs.Length, Marshal.GetLastWin32Error());
        }
    }

    private static INPUT KeyInput(ushort vk, ushort scan, uint flags) => new()
    {
        Type = InputKeyboard,
        U = new InputUnion { Keyboard = new KEYBDINPUT { Vk = vk, Scan = scan, Flags = flags } },
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint Type;
        public InputUnion U;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)]
        public MOUSEINPUT Mouse;

        [FieldOffset(0)]
        public KEYBDINPUT Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LockWorkStation();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenClipboard(IntPtr owner);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint format, IntPtr memory);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseClipboard();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(IntPtr memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr memory);
}
