using System.Text.Json;
using NorriNia.Contracts.Inventory;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Identity;
using NorriNia.Core.Inventory;
using NorriNia.Core.Jobs;
using NorriNia.Core.Metrics;

namespace NorriNia.Tests;

/// <summary>
/// The Core library jobs that the worker does not dispatch: reboot and shutdown, the metrics
/// batch and the device inventory.
/// </summary>
public sealed class JobsTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Power_job_reports_the_schedule_and_shuts_down_only_in_the_post_action(bool reboot)
    {
        var power = new RecordingPower(privilegeOk: true);
        IJobActionHandler handler = reboot ? new DeviceRebootHandler(power) : new DeviceShutdownHandler(power);

        var result = await handler.ExecuteAsync(Context("{\"delay_seconds\":0,\"message\":\"bye\"}"), CancellationToken.None);

        Assert.True(result.Success);
        Assert.Equal(
            $"{{\"scheduled\":true,\"reboot\":{(reboot ? "true" : "false")},\"delay_seconds\":0,\"force\":true,\"message\":\"bye\"}}",
            result.Result!.Value.GetRawText());
        Assert.Null(power.Request);
        result.PostAction!();
        Assert.Equal(reboot, power.Request!.RebootAfterShutdown);
        Assert.Equal("bye", power.Request.Message);
    }

    [Fact]
    public async Task Power_job_fails_without_the_shutdown_privilege_and_schedules_nothing()
    {
        var result = await new DeviceRebootHandler(new RecordingPower(privilegeOk: false))
            .ExecuteAsync(Context("{}"), CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal("privilege_unavailable", result.ErrorCode);
        Assert.Null(result.PostAction);
    }

    [Theory]
    [InlineData("{\"delay_seconds\":3601}")]
    [InlineData("{\"delay_seconds\":1.5}")]
    [InlineData("{\"force\":\"yes\"}")]
    [InlineData("{\"message\":7}")]
    [InlineData("{\"reboot\":true}")]
    public async Task Power_job_rejects_bad_parameters(string parameters)
    {
        var result = await new DeviceShutdownHandler(new RecordingPower(privilegeOk: true))
            .ExecuteAsync(Context(parameters), CancellationToken.None);

        Assert.Equal("invalid_parameters", result.ErrorCode);
    }

    [Theory]
    [InlineData(false, new[] { 1, 2 }, 3)]
    [InlineData(true, new[] { 4, 5 }, 0)]
    public void Metrics_batch_takes_oldest_samples_or_the_newest_and_drops_the_rest(bool discardExcess, int[] expectedMinutes, int left)
    {
        var collector = new AgentMetricsCollector(new MinuteSampler());
        for (var i = 0; i < 5; i++)
        {
            collector.CollectSample();
        }

        Assert.True(collector.TryDrainBatch(Guid.NewGuid(), out var batch, maxCount: 2, discardExcess: discardExcess));

        Assert.Equal(expectedMinutes, batch!.Samples.Select(static s => s.Timestamp.Minute));
        Assert.Equal(batch.Samples[0].Timestamp, batch.From);
        Assert.Equal(batch.Samples[1].Timestamp, batch.To);
        Assert.Equal(left, collector.Buffer.Count);
    }

    [Fact]
    public void Metrics_buffer_keeps_the_latest_samples_when_full()
    {
        var collector = new AgentMetricsCollector(new MinuteSampler(), new AgentMetricsBuffer(3));
        for (var i = 0; i < 5; i++)
        {
            collector.CollectSample();
        }

        Assert.True(collector.TryDrainBatch(Guid.NewGuid(), out var batch, maxCount: 10));
        Assert.Equal([3, 4, 5], batch!.Samples.Select(static s => s.Timestamp.Minute));
    }

    [Fact]
    public void Device_inventory_hash_ignores_the_snapshot_and_matches_the_payload()
    {
        var collector = new DeviceInventoryCollector("1.2.3");
        var deviceId = Guid.NewGuid();

        var first = collector.Collect(deviceId, "job", CancellationToken.None);
        var second = collector.Collect(deviceId, "schedule", CancellationToken.None);

        Assert.NotEqual(first.SnapshotId, second.SnapshotId);
        Assert.Equal(first.SnapshotId, first.Payload.GetProperty("snapshot_id").GetGuid());
        Assert.Equal(first.ContentHash, first.Payload.GetProperty("content_hash").GetString());
        Assert.Equal(first.ContentHash, InventoryHashCanonicalizer.ComputeContentHash(first.Payload));
        Assert.Equal(
            InventoryHashCanonicalizer.ComputeSectionHash(first.Payload.GetProperty("security")),
            first.Payload.GetProperty("section_hashes").GetProperty("security").GetString());
        Assert.Equal(InventoryV1Schemas.DeviceInventory, first.Payload.GetProperty("schema").GetString());
    }

    [Fact]
    public void Device_inventory_stops_when_cancelled()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        Assert.ThrowsAny<OperationCanceledException>(
            () => new DeviceInventoryCollector("1.2.3").Collect(Guid.NewGuid(), "job", cts.Token));
    }

    [Fact]
    public void Antivirus_realtime_protection_follows_the_scanner_byte_not_signature_freshness()
    {
        // On with signatures up to date, then off with signatures out of date.
        Assert.True(WindowsSecurityCollector.MapAntivirusProductState(0x061000).RealTimeProtection);
        Assert.False(WindowsSecurityCollector.MapAntivirusProductState(0x060010).RealTimeProtection);
    }

    private static JobActionContext Context(string parameters) => JobWorkerTests.Context("device.reboot", parameters);

    private sealed class RecordingPower(bool privilegeOk) : ISystemPowerOperations
    {
        public SystemPowerRequest? Request { get; private set; }

        public bool TryEnableShutdownPrivilege(out string errorCode, out string errorMessage)
        {
            errorCode = privilegeOk ? string.Empty : "privilege_unavailable";
            errorMessage = privilegeOk ? string.Empty : "not held";
            return privilegeOk;
        }

        public bool TryInitiateSystemShutdown(SystemPowerRequest request, out string errorCode, out string errorMessage)
        {
            Request = request;
            errorCode = string.Empty;
            errorMessage = string.Empty;
            return true;
        }
    }

    /// <summary>Each sample is one minute later than the last, starting at minute 1.</summary>
    private sealed class MinuteSampler : ISystemMetricsSampler
    {
        private int _minute;

        public MetricSamplePayload Sample() =>
            new() { Timestamp = new DateTimeOffset(2026, 1, 1, 0, ++_minute, 0, TimeSpan.Zero) };
    }
}
