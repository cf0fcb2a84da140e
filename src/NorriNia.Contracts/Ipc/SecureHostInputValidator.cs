/*
 * Checks a secure host input payload and returns false with a short reason code at the first rule
 * that fails; rejectReason stays empty on success. The checks run in a fixed order: payload
 * present, non-empty session id, allowed input kind, then the fields specific to that kind.
 */
namespace NorriNia.Contracts.Ipc;

/// <summary>
/// Validierung für SECURE-CONTROL-HOST-Eingaben.
/// </summary>
public static class SecureHostInputValidator
{
    public const int AbsMin = 0;
    public const int AbsMax = 65535;

    public static bool TryValidate(SecureHostIpcPayload? payload, out string rejectReason)
    {
        rejectReason = string.Empty;

        if (payload is null)
        {
            rejectReason = "null_payload";
            return false;
        }

        if (payload.SessionId == Guid.Empty)
        {
            rejectReason = "empty_session_id";
            return false;
        }

        if (!SecureHostInputKinds.IsAllowed(payload.InputKind))
        {
            rejectReason = "unknown_input_kind";
            return false;
        }

        // A mouse move needs both absolute axes within 0 to 65535 and must carry neither Button
        // nor Down.
        if (string.Equals(payload.InputKind, SecureHostInputKinds.MouseMove, StringComparison.Ordinal))
        {
            if (!IsAbsAxis(payload.AbsX) || !IsAbsAxis(payload.AbsY))
            {
                rejectReason = "invalid_abs_coords";
                return false;
            }

            if (payload.Button is not null || payload.Down is not null)
            {
                rejectReason = "unexpected_button_fields";
                return false;
            }

            return true;
        }

        // Every other allowed kind is treated as a left-button event and needs Down set.
        // Coordinates are optional here, but once either axis is present both must be valid, so
        // AbsX 100 with AbsY null yields invalid_abs_coords.
        if (!string.Equals(payload.Button, "left", StringComparison.Ordinal))
        {
            rejectReason = "button_not_left";
            return false;
        }

        if (payload.Down is null)
        {
            rejectReason = "missing_down";
            return false;
        }

        if (payload.AbsX is not null || payload.AbsY is not null)
        {
            if (!IsAbsAxis(payload.AbsX) || !IsAbsAxis(payload.AbsY))
            {
                rejectReason = "invalid_abs_coords";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A null value fails the pattern, so a missing axis counts as invalid.
    /// </summary>
    private static bool IsAbsAxis(int? value) =>
        value is >= AbsMin and <= AbsMax;
}
