/*
 * Contract returning the installed agent version as a string.
 */
namespace NorriNia.Core.Update;

public interface IAgentVersionReader
{
    string GetInstalledVersion();
}
