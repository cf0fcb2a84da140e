/*
 * Produces one MetricSamplePayload per call, with CPU load, physical memory, fixed-disk usage and
 * uptime. CPU is computed from the change in GetSystemTimes counters between consecutive calls.
 * The instance therefore keeps the previous counters under a lock, and the first call only records
 * a baseline. Memory comes from GlobalMemoryStatusEx and disks from DriveInfo. CPU and memory fall
 * back to zero or empty values off Windows or when their calls fail, and the disk list keeps
 * whatever drives were read before an error.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Metrics;

/// <summary>
/// Windows/cross-platform sampler using GetSystemTimes (CPU), GlobalMemoryStatusEx (RAM),
/// and DriveInfo (disks).
/// </summary>
public sealed class SystemMetricsSampler : ISystemMetricsSampler
{
    /// <summary>
    /// Counters from the previous successful GetSystemTimes call; the lock keeps reads and updates
    /// of all four fields together when Sample runs on several threads.
    /// </summary>
    private readonly object _cpuLock = new();
    private long _lastIdleTime;
    private long _lastKernelTime;
    private long _lastUserTime;
    private bool _hasPreviousCpuSample;

    /// <inheritdoc />
    public MetricSamplePayload Sample()
    {
        // The timestamp is taken before the probes run, so it marks the start of the sample.
        var timestamp = DateTimeOffset.UtcNow;
        var cpu = SampleCpuPercent();
        var memory = SampleMemory();
        var disks = SampleDisks();
        var uptime = SampleUptimeSeconds();

        return new MetricSamplePayload
        {
            Timestamp = timestamp,
            CpuPercent = cpu,
            Memory = memory,
            Disks = disks,
            UptimeSeconds = uptime,
        };
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long lpIdleTime, out long lpKernelTime, out long lpUserTime);

    private double SampleCpuPercent()
    {
        if (!OperatingSystem.IsWindows())
            return 0;

        lock (_cpuLock)
        {
            // A failed call returns 0 without touching the stored baseline.
            if (!GetSystemTimes(out var idle, out var kernel, out var user))
                return 0;

            // Kernel time already includes idle time; total CPU time span is kernel + user.
            if (!_hasPreviousCpuSample)
            {
                // The first call has nothing to compare with, so it stores the counters and
                // reports 0%.
                _lastIdleTime = idle;
                _lastKernelTime = kernel;
                _lastUserTime = user;
                _hasPreviousCpuSample = true;
                return 0;
            }

            var idleDelta = idle - _lastIdleTime;
            var kernelDelta = kernel - _lastKernelTime;
            var userDelta = user - _lastUserTime;

            _lastIdleTime = idle;
            _lastKernelTime = kernel;
            _lastUserTime = user;

            // Example: kernel +1000, user +500 and idle +600 give a total of 1500 and busy 900, so
            // 60%.
            var sysDelta = kernelDelta + userDelta;
            // A zero or negative span, such as two calls within the same counter tick, reports 0
            // instead of dividing by zero.
            if (sysDelta <= 0 || idleDelta < 0)
                return 0;

            var busyDelta = sysDelta - idleDelta;
            if (busyDelta < 0)
                busyDelta = 0;
            var percent = busyDelta * 100.0 / sysDelta;
            // The result is clamped to 0–100 and then rounded to two decimals.
            return Math.Round(Math.Clamp(percent, 0, 100), 2);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    private static MetricMemoryPayload SampleMemory()
    {
        if (!OperatingSystem.IsWindows())
            return new MetricMemoryPayload();

        try
        {
            // dwLength must hold the struct size before the call.
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            // A zero total is treated as a failed read, so the percentage below never divides by
            // zero.
            if (!GlobalMemoryStatusEx(ref status) || status.ullTotalPhys == 0)
                return new MetricMemoryPayload();

            var total = (long)status.ullTotalPhys;
            var available = (long)status.ullAvailPhys;
            // Example: 16 GiB total and 4 GiB available give 12 GiB used and 75%.
            var used = Math.Max(0L, total - available);
            var usedPercent = total > 0 ? Math.Round(used * 100.0 / total, 2) : 0;

            return new MetricMemoryPayload
            {
                TotalBytes = total,
                AvailableBytes = available,
                UsedBytes = used,
                UsedPercent = usedPercent,
            };
        }
        catch
        {
            return new MetricMemoryPayload();
        }
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<MetricDiskPayload> SampleDisks()
    {
        var disks = new List<MetricDiskPayload>();
        try
        {
            // The system root becomes e.g. "C:" after trimming, matching drive names like "C:\"
            // trimmed the same way.
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Only ready fixed drives are listed; removable, network and optical drives are
                // skipped.
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
                    continue;

                var total = drive.TotalSize;
                var free = drive.TotalFreeSpace;
                // Example: 50 GB free of 200 GB gives 25%; a zero-size drive reports 0.
                var freePercent = total > 0 ? Math.Round(free * 100.0 / total, 2) : 0;
                var isSystem = string.Equals(
                    drive.Name.TrimEnd('\\'),
                    systemRoot,
                    StringComparison.OrdinalIgnoreCase);

                disks.Add(new MetricDiskPayload
                {
                    Name = drive.Name,
                    TotalBytes = total,
                    FreeBytes = free,
                    FreePercent = freePercent,
                    IsSystem = isSystem,
                });
            }
        }
        catch
        {
            // Partial disk list is acceptable; sampler must never throw to callers.
        }

        return disks;
    }

    private static long SampleUptimeSeconds()
    {
        try
        {
            // Monotonic system uptime (resets on reboot) — avoids Unix epoch for Windows agents.
            var ticks = Environment.TickCount64;
            // Milliseconds since boot, truncated to whole seconds, so 90,500 ms becomes 90.
            return ticks / 1000;
        }
        catch
        {
            return 0;
        }
    }
}
