/*
 * Contract that secures a staging directory, returning an error text on failure.
 */
namespace NorriNia.Core.Update;

public interface IUpdateStagingAcl
{
    bool TrySecure(string directoryPath, out string? error);
}
