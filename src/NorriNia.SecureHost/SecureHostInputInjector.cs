using System.Runtime.InteropServices;
using NorriNia.Contracts.Ipc;

namespace NorriNia.SecureHost;

/// <summary>
/// Injects validated <c>securehost.input</c> mouse events into the desktop SecureHost runs on
/// (user32 <c>SendInput</c>). Coordinates are absolute 0..65535 over the primary display, the same
/// display the GDI capture shows.
/// </summary>
internal static class SecureHostInputInjector
{
    private const uint InputMouse = 0;
    private const uint MouseEventMove = 0x0001;
    private const uint MouseEventLeftDown = 0x0002;
    private const uint MouseEventLeftUp = 0x0004;
    private const uint MouseEventAbsolute = 0x8000;

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>INPUT with its union reduced to MOUSEINPUT, the union's largest member.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public MOUSEINPUT mi;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    /// <summary>
    /// Sends one mouse event for a payload that passed <see cref="SecureHostInputValidator"/>.
    /// False with a reason when the system refused it or there is no user32 to send it with.
    /// </summary>
    public static bool TryInject(SecureHostIpcPayload input, out string? reason)
    {
        reason = null;
        var mi = new MOUSEINPUT();
        // A button event without coordinates clicks where the pointer already is.
        if (input.AbsX is { } x && input.AbsY is { } y)
        {
            mi.dx = x;
            mi.dy = y;
            mi.dwFlags = MouseEventMove | MouseEventAbsolute;
        }

        if (string.Equals(input.InputKind, SecureHostInputKinds.MouseButton, StringComparison.Ordinal))
        {
            mi.dwFlags |= input.Down == true ? MouseEventLeftDown : MouseEventLeftUp;
        }

        try
        {
            var inputs = new[] { new INPUT { type = InputMouse, mi = mi } };
            if (SendInput(1, inputs, Marshal.SizeOf<INPUT>()) == 1)
            {
                return true;
            }

            reason = "send_input_failed:" + Marshal.GetLastWin32Error();
            return false;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            reason = "send_input_unavailable";
            return false;
        }
    }
}
