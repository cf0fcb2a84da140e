/*
 * The three outcomes a job gate can choose for an incoming job.
 */
namespace NorriNia.Core.Jobs;

public enum JobGateDecision
{
    Execute,
    Reject,
    ReplayCached
}
