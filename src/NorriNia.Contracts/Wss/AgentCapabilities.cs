namespace NorriNia.Contracts.Wss;

/// <summary>
/// WSS capability strings an agent advertises to the backend.
/// </summary>
public static class AgentCapabilities
{
    /// <summary>
    /// Inventory capabilities carry no "job:" prefix; job capabilities are "job:" plus the matching
    /// JobActions name.
    /// </summary>
    public const string InventorySnapshot = "inventory.snapshot";
    public const string InventoryDevice = "inventory.device";
    public const string InventorySoftware = "inventory.software";
    public const string JobInventoryRefresh = "job:inventory.refresh";
    public const string JobAgentHealth = "job:agent.health";
    public const string JobServiceQuery = "job:service.query";
    public const string JobProcessList = "job:process.list";
    /// <summary>Canonical agent capability string for software inventory refresh action.</summary>
    public const string JobInventorySoftwareRefreshCanonical = "job:inventory.software.refresh";
    /// <summary>
    /// Transitional alias of <see cref="JobInventorySoftwareRefreshCanonical"/>.
    /// </summary>
    public const string JobInventorySoftwareRefresh = "job:inventory.software_refresh";

    // Mutate capabilities (not in default list; opt-in via allowMutate).
    public const string JobServiceStart = "job:service.start";
    public const string JobServiceStop = "job:service.stop";
    public const string JobServiceRestart = "job:service.restart";
    public const string JobProcessTerminate = "job:process.terminate";
    public const string JobScriptRun = "job:script.run";
    public const string JobPackageDeploy = "job:package.deploy";
    public const string JobDeviceReboot = "job:device.reboot";
    public const string JobDeviceShutdown = "job:device.shutdown";
    /// <summary>
    /// Windows update scan sits among the mutate constants but is advertised in the read-only base
    /// list of both ForHeartbeat and Default.
    /// </summary>
    public const string JobWindowsUpdateScan = "job:windows_update.scan";
    public const string JobAgentUpdate = "job:agent.update";

    /// <summary>Remote assistance: consent notification step (endpoint UI).</summary>
    public const string RaSessionConsent = "ra:session.consent";

    /// <summary>Remote assistance: WebRTC signaling over WSS.</summary>
    public const string RaWebrtcSignaling = "ra:webrtc.signaling";

    /// <summary>Secure desktop over ra_* — supported by the host.</summary>
    public const string RaSecureDesktopSupported = "ra:secure_desktop.supported";

    /// <summary>Secure desktop enabled locally.</summary>
    public const string RaSecureDesktopEnabled = "ra:secure_desktop.enabled";

    /// <summary>Per-tick system metrics batch (<see cref="MetricsBatchPayload"/>).</summary>
    public const string MetricsBatch = "metrics.batch";

    /// <summary>
    /// Build the canonical capability list for a device heartbeat. Mutate capabilities remain
    /// opt-in; secure-desktop capabilities are separate from mutate so a host can be supported
    /// while remaining locally disabled.
    /// </summary>
    public static IReadOnlyList<string> ForHeartbeat(
        bool allowMutate,
        bool secureDesktopSupported = true,
        bool secureDesktopEnabled = false)
    {
        // The read-only base list matches Default except for the secure-desktop entries, which are
        // added below; a new read-only capability belongs in both lists or heartbeats and Default
        // will disagree.
        var caps = new List<string>
        {
            InventorySnapshot,
            InventoryDevice,
            InventorySoftware,
            JobInventoryRefresh,
            JobAgentHealth,
            JobServiceQuery,
            JobProcessList,
            JobInventorySoftwareRefreshCanonical,
            JobInventorySoftwareRefresh,
            JobWindowsUpdateScan,
            MetricsBatch,
            RaSessionConsent,
            RaWebrtcSignaling,
        };
        // Supported and enabled are independent flags, so a heartbeat can advertise a host that
        // supports secure desktop while it stays locally disabled, or the reverse.
        if (secureDesktopSupported)
            caps.Add(RaSecureDesktopSupported);
        if (secureDesktopEnabled)
            caps.Add(RaSecureDesktopEnabled);
        // Mutate capabilities are appended only when allowMutate is set; with it false the
        // heartbeat never advertises service control, scripts, deployment, power or agent update.
        if (allowMutate)
        {
            caps.Add(JobServiceStart);
            caps.Add(JobServiceStop);
            caps.Add(JobServiceRestart);
            caps.Add(JobProcessTerminate);
            caps.Add(JobScriptRun);
            caps.Add(JobPackageDeploy);
            caps.Add(JobDeviceReboot);
            caps.Add(JobDeviceShutdown);
            caps.Add(JobAgentUpdate);
        }
        // Order is fixed: base list, then secure-desktop entries, then mutate entries; no entry
        // appears twice.
        return caps;
    }

    /// <summary>Default capability list: read-only job actions, metrics, remote assistance and secure desktop support.</summary>
    public static IReadOnlyList<string> Default { get; } =
    [
        InventorySnapshot,
        InventoryDevice,
        InventorySoftware,
        JobInventoryRefresh,
        JobAgentHealth,
        JobServiceQuery,
        JobProcessList,
        JobInventorySoftwareRefreshCanonical,
        JobInventorySoftwareRefresh,
        JobWindowsUpdateScan,
        MetricsBatch,
        RaSessionConsent,
        RaWebrtcSignaling,
        RaSecureDesktopSupported,
    ];
}
