/*
 * Reads the status and start type of the services named in MonitoringAllowlists and derives a
 * security health label from the WinDefend row. Collect passes required names first and optional
 * ones after to TryAdd, which appends at most one row per name. InferSecurityHealth then works on
 * the list Collect produced. Off Windows, Collect returns an empty list.
 */
using System.ServiceProcess;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Jobs;

namespace NorriNia.Core.Metrics;

/// <summary>
/// Reads allowlisted Windows service status (read-only).
/// </summary>
public static class MonitoringServicesCollector
{
    public static IReadOnlyList<MonitoringServiceStatusPayload> Collect()
    {
        if (!OperatingSystem.IsWindows())
            return Array.Empty<MonitoringServiceStatusPayload>();

        var list = new List<MonitoringServiceStatusPayload>(
            MonitoringAllowlists.RequiredServices.Length + MonitoringAllowlists.OptionalServices.Length);

        // Required names come first and optional names after, so rows follow allowlist order.
        foreach (var name in MonitoringAllowlists.RequiredServices)
            TryAdd(list, name, optional: false);
        foreach (var name in MonitoringAllowlists.OptionalServices)
            TryAdd(list, name, optional: true);

        return list;
    }

    /// <summary>
    /// Example: a WinDefend row with status running gives healthy; stopped or paused gives
    /// unhealthy; any other status, including not_found and unknown, gives degraded; no WinDefend
    /// row at all gives unknown. Only the first matching row counts.
    /// </summary>
    public static string InferSecurityHealth(
        IReadOnlyList<MonitoringServiceStatusPayload> services)
    {
        MonitoringServiceStatusPayload? defender = null;
        foreach (var s in services)
        {
            if (string.Equals(s.Name, "WinDefend", StringComparison.OrdinalIgnoreCase))
            {
                defender = s;
                break;
            }
        }

        if (defender == null)
            return MonitoringHealthStates.Unknown;

        if (string.Equals(defender.Status, "running", StringComparison.OrdinalIgnoreCase))
            return MonitoringHealthStates.Healthy;

        if (string.Equals(defender.Status, "stopped", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(defender.Status, "paused", StringComparison.OrdinalIgnoreCase))
            return MonitoringHealthStates.Unhealthy;

        return MonitoringHealthStates.Degraded;
    }

    private static void TryAdd(
        List<MonitoringServiceStatusPayload> list, string name, bool optional)
    {
        // The catches filtered on optional come first, so any exception drops an optional service.
        // For a required service, InvalidOperationException yields a not_found row and any other
        // exception yields an unknown row.
        try
        {
            using var sc = new ServiceController(name);
            // Status is read here, so a failed lookup surfaces before any row is added.
            var status = ServiceStatusMapper.MapStatus(sc.Status);
            string? startType = null;
            // A start type failure keeps the row, with StartType left null.
            try
            {
                startType = ServiceStatusMapper.MapStartType(sc.StartType);
            }
            catch
            {
                // Keep status-only row on start type read failure.
            }

            // The row uses the name reported by the service controller, not the allowlist string.
            list.Add(new MonitoringServiceStatusPayload
            {
                Name = sc.ServiceName,
                Status = status,
                StartType = startType,
            });
        }
        catch (InvalidOperationException) when (optional)
        {
            // Optional service not installed — omit from batch.
        }
        catch (ArgumentException) when (optional)
        {
            // Optional service name mapping failed — omit.
        }
        catch (Exception) when (optional)
        {
            // Optional lookup noise — omit.
        }
        catch (InvalidOperationException)
        {
            // Required service missing — report not_found.
            list.Add(new MonitoringServiceStatusPayload { Name = name, Status = "not_found" });
        }
        catch (Exception)
        {
            list.Add(new MonitoringServiceStatusPayload { Name = name, Status = "unknown" });
        }
    }
}
