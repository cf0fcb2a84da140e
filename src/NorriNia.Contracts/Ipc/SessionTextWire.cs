/*
 * Builds and reads the JSON messages for chat, clipboard text and typed text, each with its own
 * character cap. The Build methods silently clip over-long text to the cap, while TryReadText
 * rejects it, so a 2500-character chat is sent as its first 2000 characters but a received one of
 * that length returns false. MaxCharsFor ties both directions to the same limits.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace NorriNia.Contracts.Ipc;

/// <summary>
/// Wire-Format der Text-Aktionen (Chat/Zwischenablage/Tippen).
/// </summary>
public static class SessionTextWire
{
    public const string ChatType = "chat";
    public const string ClipboardType = "clipboard.text";
    public const string TypeTextType = "text.type";

    public const int MaxChatChars = 2000;
    public const int MaxClipboardChars = 8000;
    public const int MaxTypeTextChars = 4000;

    public static string BuildChat(string text)
        => Build(ChatType, Clip(text, MaxChatChars));

    public static string BuildClipboard(string text)
        => Build(ClipboardType, Clip(text, MaxClipboardChars));

    public static string BuildTypeText(string text)
        => Build(TypeTextType, Clip(text, MaxTypeTextChars));

    /// <summary>Zeichenlimit nach Nachrichtentyp; 0 bedeutet: kein Text-Action-Typ.</summary>
    public static int MaxCharsFor(string? type) => type switch
    {
        ChatType => MaxChatChars,
        ClipboardType => MaxClipboardChars,
        TypeTextType => MaxTypeTextChars,
        _ => 0,
    };

    /// <summary>
    /// Liest das <c>text</c>-Feld aus einem geparsten Umschlag. Liefert bewusst <c>false</c>
    /// bei fehlendem, leerem oder zu grossem Text.
    /// </summary>
    public static bool TryReadText(JsonElement root, string? type, out string text)
    {
        text = string.Empty;
        // A cap of 0 marks any type other than the three text actions, so unknown or null types
        // are rejected before the envelope is inspected.
        var cap = MaxCharsFor(type);
        if (cap == 0)
        {
            return false;
        }

        if (!root.TryGetProperty("text", out var textElement) || textElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var value = textElement.GetString();
        // Length counts UTF-16 code units, the same measure Clip uses.
        if (string.IsNullOrEmpty(value) || value.Length > cap)
        {
            return false;
        }

        text = value;
        return true;
    }

    /// <summary>
    /// Kappt den Text auf <paramref name="maxChars"/>.
    /// </summary>
    public static string Clip(string text, int maxChars)
        => text.Length > maxChars ? text[..maxChars] : text;

    /// <summary>Serialisiert den Text mit UnsafeRelaxedJsonEscaping.</summary>
    private static string Build(string type, string text)
        => $$"""{"v":1,"type":"{{type}}","text":{{JsonSerializer.Serialize(text, TextJson)}}}""";

    /// <summary>
    /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters unescaped in the serialized
    /// text, while quotes, backslashes and control characters are still escaped.
    /// </summary>
    private static readonly JsonSerializerOptions TextJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
