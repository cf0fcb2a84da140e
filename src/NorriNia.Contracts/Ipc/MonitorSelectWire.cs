/*
 * Builds and parses the small JSON messages that controllers and hosts exchange to query, list and
 * select monitors. Builders write the JSON by hand with the invariant culture, so numbers never
 * pick up locale separators, and BuildList writes at most MaxMonitors entries. TryParseList is
 * strict on input: one malformed or out-of-range entry rejects the whole list instead of being
 * skipped.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace NorriNia.Contracts.Ipc;

/// <summary>
/// DataChannel wire-format helpers for monitor select / list messages.
/// Lives in Contracts so the controller JS bridge and the C# desktop host both use one parser.
/// </summary>
public static class MonitorSelectWire
{
    /// <summary>Controller → Host query for the current monitor list.</summary>
    public const string QueryType = "monitors.get";

    /// <summary>Controller → Host selection request.</summary>
    public const string SelectType = "monitor.select";

    /// <summary>Host → Controller list response.</summary>
    public const string ListType = "monitors";

    /// <summary>Maximum monitors accepted on the wire; the lab scope is 4.</summary>
    public const int MaxMonitors = 4;

    /// <summary>Largest acceptable width/height; matches existing mouse-input normalization assumptions.</summary>
    public const int MaxDimension = 16384;

    public static string BuildQuery()
    {
        // Fixed text with version 1, so nothing needs escaping.
        return "{\"v\":1,\"type\":\"" + QueryType + "\"}";
    }

    public static string BuildSelect(int index)
    {
        // The index is written without validation. For example, BuildSelect(2) yields
        // {"v":1,"type":"monitor.select","index":2}.
        return string.Create(CultureInfo.InvariantCulture, $"{{\"v\":1,\"type\":\"{SelectType}\",\"index\":{index}}}");
    }

    public static string BuildList(int selected, IReadOnlyList<MonitorWireItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Reserves about 64 characters per item so typical lists fit without the builder growing.
        var sb = new StringBuilder(64 + (items.Count * 64));
        sb.Append(CultureInfo.InvariantCulture, $"{{\"v\":1,\"type\":\"{ListType}\",\"selected\":{selected},\"items\":[");
        // Items beyond MaxMonitors are dropped, so 6 items emit only the first 4. selected is not
        // checked against the items written.
        var max = Math.Min(items.Count, MaxMonitors);
        for (var i = 0; i < max; i++)
        {
            var item = items[i];
            if (i > 0)
            {
                sb.Append(',');
            }

            // Primary is written as a lowercase JSON literal. Width and height are not
            // range-checked here, unlike in TryParseList.
            sb.Append(CultureInfo.InvariantCulture, $"{{\"index\":{item.Index},\"width\":{item.Width},\"height\":{item.Height},\"primary\":{(item.Primary ? "true" : "false")}}}");
        }

        sb.Append("]}");
        return sb.ToString();
    }

    public static bool TryParseList(JsonElement root, out MonitorWireList? list)
    {
        // list stays null on every false return.
        list = null;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!root.TryGetProperty("selected", out var selectedEl) || !selectedEl.TryGetInt32(out var selected))
        {
            return false;
        }

        if (!root.TryGetProperty("items", out var itemsEl) || itemsEl.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        // An array longer than 4 is rejected before any element is read.
        if (itemsEl.GetArrayLength() > MaxMonitors)
        {
            return false;
        }

        var items = new List<MonitorWireItem>(itemsEl.GetArrayLength());
        foreach (var entry in itemsEl.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!entry.TryGetProperty("index", out var idxEl) || !idxEl.TryGetInt32(out var index)
                || !entry.TryGetProperty("width", out var wEl) || !wEl.TryGetInt32(out var width)
                || !entry.TryGetProperty("height", out var hEl) || !hEl.TryGetInt32(out var height))
            {
                return false;
            }

            // Each index must be 0..3 and each dimension 1..16384, so width 0 or index 4 fails the
            // whole list.
            if (index < 0 || index >= MaxMonitors || width < 1 || width > MaxDimension || height < 1 || height > MaxDimension)
            {
                return false;
            }

            // primary is optional. Anything other than JSON true, including a missing property or
            // the string "true", counts as false.
            var primary = entry.TryGetProperty("primary", out var primaryEl) && primaryEl.ValueKind == JsonValueKind.True;
            items.Add(new MonitorWireItem(index, width, height, primary));
        }

        // selected must match an item's index, but an empty items array accepts any selected
        // value. Duplicate indexes are not rejected.
        if (items.Count > 0 && !items.Exists(m => m.Index == selected))
        {
            return false;
        }

        list = new MonitorWireList(selected, items);
        return true;
    }
}

public sealed record MonitorWireItem(int Index, int Width, int Height, bool Primary);

public sealed record MonitorWireList(int Selected, IReadOnlyList<MonitorWireItem> Items);
