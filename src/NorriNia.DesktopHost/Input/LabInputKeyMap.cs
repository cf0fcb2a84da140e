namespace NorriNia.DesktopHost.Input;

/// <summary>
/// Keys the viewer may press, by the names a browser gives them: DOM <c>KeyboardEvent.code</c>
/// (<c>KeyA</c>, <c>Digit1</c>, <c>ArrowLeft</c>, <c>NumpadEnter</c>, <c>ShiftLeft</c>) or
/// <c>KeyboardEvent.key</c> (<c>a</c>, <c>A</c>, <c>!</c>, <c>Enter</c>, <c>PageDown</c>, <c>" "</c>), mapped
/// to Windows virtual keys of a US layout. Scan codes are PC set 1; an E0-prefixed key is 0x100 + scan.
/// The Windows and launch keys are never injected; neither is Meta, which has no name here.
/// </summary>
internal static class LabInputKeyMap
{
    private const ushort VkDelete = 0x2E;
    private const ushort VkDecimal = 0x6E;

    private static readonly Dictionary<string, (ushort Vk, bool Extended)> ByName = new(StringComparer.Ordinal);
    private static readonly Dictionary<int, ushort> VkByScan = new();
    private static readonly HashSet<(ushort Vk, int Scan)> ScanPairs = new();
    private static readonly HashSet<ushort> AllowedVks = new();

    /// <summary>Windows keys, sleep, browser and launch keys: never injected.</summary>
    private static readonly HashSet<ushort> DeniedVks =
    [
        0x5B, 0x5C, 0x5F,
        0xA6, 0xA7, 0xA8, 0xA9, 0xAA, 0xAB, 0xAC,
        0xB4, 0xB5, 0xB6, 0xB7,
    ];

    /// <summary>Left and right Windows key, power, sleep and wake.</summary>
    private static readonly HashSet<int> DeniedScans = [0x15B, 0x15C, 0x15E, 0x15F, 0x163];

    static LabInputKeyMap()
    {
        for (var i = 0; i < 26; i++)
        {
            var letter = (char)('A' + i);
            var vk = (ushort)letter;
            Add(vk, LetterScan(letter), false, "Key" + letter, letter.ToString(), char.ToLowerInvariant(letter).ToString());
        }

        const string shiftedDigits = ")!@#$%^&*(";
        for (var d = 0; d <= 9; d++)
        {
            Add((ushort)('0' + d), d == 0 ? 0x0B : 0x01 + d, false, "Digit" + d, d.ToString(), shiftedDigits[d].ToString());
            Add((ushort)(0x60 + d), NumpadScan(d), false, "Numpad" + d);
        }

        for (var f = 1; f <= 12; f++)
        {
            Add((ushort)(0x6F + f), f <= 10 ? 0x3A + f : 0x4C + f, false, "F" + f);
        }

        Add(0x1B, 0x01, false, "Escape");
        Add(0x08, 0x0E, false, "Backspace");
        Add(0x09, 0x0F, false, "Tab");
        Add(0x0D, 0x1C, false, "Enter");
        Add(0x20, 0x39, false, "Space", " ");
        Add(0x14, 0x3A, false, "CapsLock");
        Add(0x90, 0x45, false, "NumLock");
        Add(0x91, 0x46, false, "ScrollLock");
        Add(0x10, 0x2A, false, "Shift");
        Add(0xA0, 0x2A, false, "ShiftLeft");
        Add(0xA1, 0x36, false, "ShiftRight");
        Add(0x11, 0x1D, false, "Control");
        Add(0xA2, 0x1D, false, "ControlLeft");
        Add(0xA3, 0x11D, true, "ControlRight");
        Add(0x12, 0x38, false, "Alt");
        Add(0xA4, 0x38, false, "AltLeft");
        Add(0xA5, 0x138, true, "AltRight", "AltGraph");
        Add(0x5D, 0x15D, true, "ContextMenu");
        Add(0x2C, 0x137, true, "PrintScreen");
        Add(0x13, 0x45, false, "Pause");

        Add(0x26, 0x148, true, "ArrowUp");
        Add(0x28, 0x150, true, "ArrowDown");
        Add(0x25, 0x14B, true, "ArrowLeft");
        Add(0x27, 0x14D, true, "ArrowRight");
        Add(0x24, 0x147, true, "Home");
        Add(0x23, 0x14F, true, "End");
        Add(0x21, 0x149, true, "PageUp");
        Add(0x22, 0x151, true, "PageDown");
        Add(0x2D, 0x152, true, "Insert");
        Add(VkDelete, 0x153, true, "Delete");

        Add(0x6A, 0x37, false, "NumpadMultiply");
        Add(0x6B, 0x4E, false, "NumpadAdd");
        Add(0x6D, 0x4A, false, "NumpadSubtract");
        Add(VkDecimal, 0x53, false, "NumpadDecimal");
        Add(0x6F, 0x135, true, "NumpadDivide");
        Add(0x0D, 0x11C, true, "NumpadEnter");

        Add(0xBD, 0x0C, false, "Minus", "-", "_");
        Add(0xBB, 0x0D, false, "Equal", "=", "+");
        Add(0xDB, 0x1A, false, "BracketLeft", "[", "{");
        Add(0xDD, 0x1B, false, "BracketRight", "]", "}");
        Add(0xDC, 0x2B, false, "Backslash", "\\", "|");
        Add(0xBA, 0x27, false, "Semicolon", ";", ":");
        Add(0xDE, 0x28, false, "Quote", "'", "\"");
        Add(0xC0, 0x29, false, "Backquote", "`", "~");
        Add(0xBC, 0x33, false, "Comma", ",", "<");
        Add(0xBE, 0x34, false, "Period", ".", ">");
        Add(0xBF, 0x35, false, "Slash", "/", "?");

        // With NumLock off the keypad sends the navigation keys on its own scan codes.
        ScanPairs.Add((0x24, 0x47));
        ScanPairs.Add((0x26, 0x48));
        ScanPairs.Add((0x21, 0x49));
        ScanPairs.Add((0x25, 0x4B));
        ScanPairs.Add((0x27, 0x4D));
        ScanPairs.Add((0x23, 0x4F));
        ScanPairs.Add((0x28, 0x50));
        ScanPairs.Add((0x22, 0x51));
        ScanPairs.Add((0x2D, 0x52));
        ScanPairs.Add((VkDelete, 0x53));
    }

    public static bool IsAllowed(string key) => ByName.ContainsKey(key);

    public static bool TryGetVirtualKey(string key, out ushort virtualKey, out bool extended)
    {
        var found = ByName.TryGetValue(key, out var entry);
        virtualKey = entry.Vk;
        extended = entry.Extended;
        return found;
    }

    public static bool IsAllowedVirtualKey(ushort virtualKey) => AllowedVks.Contains(virtualKey);

    public static bool IsHardDeniedVirtualKey(ushort virtualKey) => DeniedVks.Contains(virtualKey);

    public static bool IsHardDeniedScan(int? scan) => scan is { } s && DeniedScans.Contains(s);

    public static bool TryResolveScanToVirtualKey(int scan, out ushort virtualKey) =>
        VkByScan.TryGetValue(scan, out virtualKey);

    public static bool IsScanConsistentWithVirtualKey(ushort virtualKey, int scan) =>
        ScanPairs.Contains((virtualKey, scan));

    /// <summary>True when any hint names Delete, including the keypad's Del, which Ctrl+Alt turn into the SAS.</summary>
    public static bool IsCadDelete(string? key, ushort? virtualKey, int? scan) =>
        key is "Delete" or "NumpadDecimal"
        || virtualKey is VkDelete or VkDecimal
        || scan is 0x53 or 0x153;

    private static void Add(ushort vk, int scan, bool extended, params string[] names)
    {
        foreach (var name in names)
        {
            ByName[name] = (vk, extended);
        }

        // The first key on a scan code is the one the scan resolves to (Shift before ShiftLeft).
        VkByScan.TryAdd(scan, vk);
        ScanPairs.Add((vk, scan));
        AllowedVks.Add(vk);
    }

    private static int LetterScan(char letter) =>
        "QWERTYUIOP".IndexOf(letter) is >= 0 and var top ? 0x10 + top
        : "ASDFGHJKL".IndexOf(letter) is >= 0 and var home ? 0x1E + home
        : 0x2C + "ZXCVBNM".IndexOf(letter);

    private static int NumpadScan(int digit) => digit switch
    {
        0 => 0x52,
        1 or 2 or 3 => 0x4E + digit,
        4 or 5 or 6 => 0x47 + digit,
        _ => 0x40 + digit,
    };
}
