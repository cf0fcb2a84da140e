/*
 * Holds a fixed set of named remote keyboard commands and builds the JSON message that carries
 * one. IsKnown accepts only exact, case-sensitive matches against All, and null gives false. Build
 * does not call IsKnown and places the name between the quotes exactly as given.
 */
namespace NorriNia.Contracts.Ipc;

/// <summary>
/// Fest definiertes Tastatur-Kommandoset für Fernsteuerung. Kein freier
/// Tastaturstrom — jeder Name ist eine kuratierte Aktion.
/// </summary>
public static class RemoteCommandWire
{
    public const string Type = "command";

    public const string WinR = "win_r";
    public const string WinE = "win_e";
    public const string WinD = "win_d";
    public const string TaskManager = "task_manager";
    public const string AltTab = "alt_tab";
    public const string PrintScreen = "print_screen";
    public const string Lock = "lock";

    /// <summary>
    /// A new command constant must also be added here before IsKnown accepts it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        WinR, WinE, WinD, TaskManager, AltTab, PrintScreen, Lock,
    ];

    public static bool IsKnown(string? name) =>
        name is not null && All.Contains(name, StringComparer.Ordinal);

    public static string Build(string name) =>
        $$"""{"v":1,"type":"{{Type}}","name":"{{name}}"}""";
}
