using System.Text.Json;
using NorriNia.Contracts.Ipc;

namespace NorriNia.DesktopHost.Input;

/// <summary>Parses DataChannel JSON into <see cref="LabInputEvent"/>.</summary>
internal static class LabInputWireParser
{
    /// <summary>UTF-8-Payload zu <see cref="LabInputEvent"/> auflösen.</summary>
    public static bool TryParse(ReadOnlySpan<byte> utf8, out LabInputEvent? evt)
    {
        evt = null;
        // Empty payloads and payloads over 32 KiB are rejected before parsing; the string overload
        // applies the same limit.
        if (utf8.IsEmpty || utf8.Length > 32768)
        {
            return false;
        }

        try
        {
            // ToArray copies the span, because the parser keeps no reference into the caller's
            // buffer.
            using var doc = JsonDocument.Parse(utf8.ToArray());
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Only protocol version 1 is accepted. A missing or non-integer "v" also fails.
            if (!TryGetInt(root, "v", out int v) || v != 1)
            {
                return false;
            }

            if (!TryGetString(root, "type", out string? type) || string.IsNullOrWhiteSpace(type))
            {
                return false;
            }

            // Types that carry no text (MaxCharsFor returns 0) must be small, so a 512-byte limit
            // applies to them instead of the 32768-byte limit.
            if (SessionTextWire.MaxCharsFor(type) == 0 && utf8.Length > 512)
            {
                return false;
            }

            switch (type)
            {
                case "chat":
                case "clipboard.text":
                case "text.type":
                {
                    if (!SessionTextWire.TryReadText(root, type, out string? text))
                    {
                        return false;
                    }

                    evt = type switch
                    {
                        "chat" => new LabChatEvent(text),
                        "clipboard.text" => new LabClipboardTextEvent(text),
                        _ => new LabTypeTextEvent(text),
                    };

                    return true;
                }

                case "command":
                {
                    if (!TryGetString(root, "name", out string? name))
                    {
                        return false;
                    }

                    if (!RemoteCommandWire.IsKnown(name))
                    {
                        return false;
                    }

                    evt = new LabCommandEvent(name);
                    return true;
                }

                case "mouse.move":
                {
                    if (!TryGetInt(root, "x", out int x) || !TryGetInt(root, "y", out int y))
                    {
                        return false;
                    }

                    if (x < 0 || y < 0 || x > 16384 || y > 16384)
                    {
                        return false;
                    }

                    evt = new LabMouseMoveEvent(x, y);
                    return true;
                }

                case "mouse.button":
                {
                    if (!TryGetString(root, "button", out string? btnName) || !TryGetBool(root, "down", out bool down))
                    {
                        return false;
                    }

                    LabMouseButton button;
                    if (string.Equals(btnName, "left", StringComparison.Ordinal))
                    {
                        button = LabMouseButton.Left;
                    }
                    else if (string.Equals(btnName, "right", StringComparison.Ordinal))
                    {
                        button = LabMouseButton.Right;
                    }
                    else if (string.Equals(btnName, "middle", StringComparison.Ordinal))
                    {
                        button = LabMouseButton.Middle;
                    }
                    else
                    {
                        return false;
                    }

                    evt = new LabMouseButtonEvent(down, button);
                    return true;
                }

                case "mouse.wheel":
                {
                    if (!TryGetInt(root, "delta", out int delta)
                            || delta is < -2400 or > 2400)
                    {
                        return false;
                    }

                    // If "horizontal" is missing or is not a boolean, the scroll is treated as
                    // vertical.
                    bool horizontal = TryGetBool(root, "horizontal", out bool h) && h;
                    evt = new LabMouseWheelEvent(delta, horizontal);
                    return true;
                }

                case "key":
                    return TryParseKey(root, out evt);

                case "quality.set":
                {
                    if (!TryGetInt(root, "max_width", out int maxWidth))
                    {
                        return false;
                    }

                    // Fester Tier-Katalog — kein beliebiger Breiten-Textwert am IPC/Encoder.
                    if (maxWidth is not (1280 or 1920 or 2560 or 3840))
                    {
                        return false;
                    }

                    evt = new LabQualitySetEvent(maxWidth);
                    return true;
                }

                case "net.feedback":
                    return TryParseNetFeedback(root, out evt);

                case "monitors.get":
                    evt = new LabMonitorsQueryEvent();
                    return true;

                case "monitor.select":
                {
                    if (!TryGetInt(root, "index", out int monitorIndex) || monitorIndex < 0 || monitorIndex >= MonitorSelectWire.MaxMonitors)
                    {
                        return false;
                    }

                    evt = new LabMonitorSelectEvent(monitorIndex);
                    return true;
                }

                case "sas":
                    evt = new LabSasRequestEvent();
                    return true;

                case "elevation.request":
                {
                    // Username and password must be JSON strings that are not blank.
                    if (!TryGetString(root, "username", out string? elUser)
                            || string.IsNullOrWhiteSpace(elUser)
                            || !TryGetString(root, "password", out string? elPass)
                            || string.IsNullOrWhiteSpace(elPass))
                    {
                        return false;
                    }

                    // An empty or missing domain becomes ".", which stands for the local machine
                    // account. The password is kept exactly as sent, without trimming.
                    _ = TryGetString(root, "domain", out string? elDomain);
                    evt = new LabElevationRequestEvent(
                            elUser.Trim(),
                            string.IsNullOrWhiteSpace(elDomain) ? "." : elDomain.Trim(),
                            elPass);
                    return true;
                }

                default:
                    return false;
            }
        }
        catch (JsonException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool TryParseNetFeedback(JsonElement root, out LabInputEvent? evt)
    {
        evt = null;
        // The token is read as a 64-bit number, so values over int.MaxValue are rejected here
        // instead of failing inside TryGetInt32.
        if (!root.TryGetProperty("t", out JsonElement tEl)
                || tEl.ValueKind != JsonValueKind.Number
                || !tEl.TryGetInt64(out long token)
                || token is < 0 or > int.MaxValue)
        {
            return false;
        }

        // Every field is required. -1 is allowed for rtt_ms and queue_ms, and loss is in per
        // mille, from 0 to 1000.
        if (!TryGetInt(root, "interval_ms", out int intervalMs)
                || intervalMs is < 1 or > 10000
                || !TryGetInt(root, "recv_kbps", out int recvKbps)
                || recvKbps is < 0 or > 1000000
                || !TryGetInt(root, "loss_pm", out int lossPm)
                || lossPm is < 0 or > 1000
                || !TryGetInt(root, "rtt_ms", out int rttMs)
                || rttMs is < -1 or > 60000
                || !TryGetInt(root, "queue_ms", out int queueMs)
                || queueMs is < -1 or > 60000)
        {
            return false;
        }

        evt = new LabNetFeedbackEvent(token, intervalMs, recvKbps, lossPm, rttMs, queueMs);
        return true;
    }

    private static bool TryParseKey(JsonElement root, out LabInputEvent? evt)
    {
        evt = null;
        if (!TryGetBool(root, "down", out bool down))
        {
            return false;
        }

        string? normalized = null;
        // An empty "key" string counts as absent, so the event must then carry a vk or a scan.
        if (TryGetString(root, "key", out string? keyRaw) && !string.IsNullOrEmpty(keyRaw))
        {
            if (keyRaw.Length > 24 || !LabInputKeyMap.IsAllowed(keyRaw))
            {
                return false;
            }

            normalized = keyRaw;
        }

        int? explicitVk = null;
        // A vk that is not a number, or does not fit in 32 bits, is ignored rather than rejected.
        if (root.TryGetProperty("vk", out JsonElement vkEl) && vkEl.ValueKind == JsonValueKind.Number && vkEl.TryGetInt32(out int vkCode))
        {
            if (vkCode is < 1 or > 254)
            {
                return false;
            }

            explicitVk = vkCode;
        }

        int? explicitScan = null;
        if (root.TryGetProperty("scan", out JsonElement scanEl) && scanEl.ValueKind == JsonValueKind.Number && scanEl.TryGetInt32(out int scanCode))
        {
            if (scanCode is < 1 or > 511)
            {
                return false;
            }

            explicitScan = scanCode;
        }

        if (normalized is null && explicitVk is null && explicitScan is null)
        {
            return false;
        }

        bool ctrl = false;
        bool alt = false;
        bool shift = false;
        bool meta = false;
        if (root.TryGetProperty("mods", out JsonElement modsEl) && modsEl.ValueKind == JsonValueKind.Object)
        {
            ctrl = TryGetBoolProp(modsEl, "ctrl");
            alt = TryGetBoolProp(modsEl, "alt");
            shift = TryGetBoolProp(modsEl, "shift");
            meta = TryGetBoolProp(modsEl, "meta");
        }

        // Any event with the meta modifier is refused, even when a valid key is also present.
        if (meta)
        {
            return false;
        }

        // The deny lists are checked before resolution, so a forbidden code fails even when it
        // agrees with the named key.
        if (explicitVk is { } denyVk && LabInputKeyMap.IsHardDeniedVirtualKey((ushort)denyVk))
        {
            return false;
        }

        if (LabInputKeyMap.IsHardDeniedScan(explicitScan))
        {
            return false;
        }

        // Aufloesung + Konsistenzpruefung der optionalen Felder.
        ushort? resolved = null;
        if (normalized is not null)
        {
            if (!LabInputKeyMap.TryGetVirtualKey(normalized, out ushort mapped, out _))
            {
                return false;
            }

            resolved = mapped;
            // When both a named key and a vk are sent, they must map to the same virtual key.
            if (explicitVk is { } evk && evk != mapped)
            {
                return false;
            }
        }
        else if (explicitVk is { } useVk)
        {
            // Reine VK-Events nur fuer erlaubte Tasten.
            if (!LabInputKeyMap.IsAllowedVirtualKey((ushort)useVk))
            {
                return false;
            }
        }
        else if (explicitScan is { } useScan)
        {
            if (!LabInputKeyMap.TryResolveScanToVirtualKey(useScan, out ushort viaScan)
                    || !LabInputKeyMap.IsAllowedVirtualKey(viaScan))
            {
                return false;
            }
        }

        // A scan code sent with a vk or a named key must match that key. A scan code on its own
        // was already checked through its resolved key.
        if (explicitScan is { } checkScan
                && (resolved is not null || explicitVk is not null)
                && !LabInputKeyMap.IsScanConsistentWithVirtualKey(resolved ?? (ushort)explicitVk!.Value, checkScan))
        {
            return false;
        }

        // Strg+Alt+Delete laeuft auf dem Winlogon-Secure-Desktop und wird nicht injiziert.
        // Klassifikation ueber alle Tasten-Hinweise.
        if (ctrl && alt && LabInputKeyMap.IsCadDelete(normalized, resolved ?? (ushort?)explicitVk, explicitScan))
        {
            return false;
        }

        bool extended = false;
        if (root.TryGetProperty("ext", out JsonElement extEl) && extEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            extended = extEl.GetBoolean();
        }

        // The event keeps the raw fields as sent, not the resolved virtual key.
        evt = new LabKeyEvent(down, normalized, explicitVk, explicitScan, ctrl, alt, shift, meta, extended);
        return true;
    }

    private static bool TryGetBoolProp(JsonElement obj, string name)
    {
        if (obj.TryGetProperty(name, out JsonElement el) && el.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return el.GetBoolean();
        }

        return false;
    }

    /// <summary>Bequemer Einstieg; Kopie in UTF-8 vor dem Parsen (Puffer-Längengrenze).</summary>
    public static bool TryParse(string json, out LabInputEvent? evt)
    {
        // The byte count is checked first, so an oversized string is never encoded.
        if (string.IsNullOrEmpty(json) || System.Text.Encoding.UTF8.GetByteCount(json) > 32768)
        {
            evt = null;
            return false;
        }

        return TryParse(System.Text.Encoding.UTF8.GetBytes(json), out evt);
    }

    private static bool TryGetInt(JsonElement root, string name, out int value)
    {
        value = 0;
        if (!root.TryGetProperty(name, out JsonElement el))
        {
            return false;
        }

        // Numbers that are fractional or outside the int range give false, not a truncated value.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out value))
        {
            return true;
        }

        return false;
    }

    private static bool TryGetBool(JsonElement root, string name, out bool value)
    {
        value = false;
        if (!root.TryGetProperty(name, out JsonElement el))
        {
            return false;
        }

        if (el.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            value = el.GetBoolean();
            return true;
        }

        return false;
    }

    private static bool TryGetString(JsonElement root, string name, out string value)
    {
        value = string.Empty;
        if (!root.TryGetProperty(name, out JsonElement el) || el.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // When TryGetString returns false, the out value is always string.Empty, never null.
        value = el.GetString() ?? string.Empty;
        return true;
    }
}
