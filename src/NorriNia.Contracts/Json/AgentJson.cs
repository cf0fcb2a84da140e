/*
 * Provides one shared set of JSON options for agent messages: web defaults, snake_case property
 * and dictionary names, case-insensitive reading, nulls left out on write, and compact output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorriNia.Contracts.Json;

public static class AgentJson
{
    private static JsonSerializerOptions CreateOptions()
    {
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
        };
    }

    /// <summary>
    /// Built once and shared by every caller.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();
}
