namespace NorriNia.Contracts.Rest;

/// <summary>Enrollment modes of the agent.</summary>
public static class EnrollModes
{
    public const string Portable = "portable";
    public const string Installed = "installed";
}
