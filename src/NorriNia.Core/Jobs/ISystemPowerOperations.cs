/*
 * Contract for shutting the system down, reporting failures through error code and message.
 */
namespace NorriNia.Core.Jobs;

public interface ISystemPowerOperations
{
    bool TryEnableShutdownPrivilege(out string errorCode, out string errorMessage);

    bool TryInitiateSystemShutdown(SystemPowerRequest request, out string errorCode, out string errorMessage);
}
