/*
 * Integrity check results: one Ok value and seven other statuses.
 */
namespace NorriNia.Core.Jobs;

public enum JobIntegrityVerifyStatus
{
    Ok,
    Invalid,
    Tampered,
    UnknownKid,
    BindingMismatch,
    Expired,
    TtlExceeded,
    Unsupported,
}
