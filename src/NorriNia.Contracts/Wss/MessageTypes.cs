/*
 * Type strings for messages on the Wss channel, grouped as device handshake and heartbeat,
 * inventory, jobs, security rejection, remote session signaling and metrics. Unlike the IPC type
 * classes, it has no membership check.
 */
namespace NorriNia.Contracts.Wss;

public static class MessageTypes
{
    public const string DeviceHello = "device.hello";
    public const string DeviceHelloAck = "device.hello_ack";
    public const string DeviceHeartbeat = "device.heartbeat";
    public const string InventorySnapshot = "inventory.snapshot";
    public const string InventoryDevice = "inventory.device";
    public const string InventorySoftware = "inventory.software";
    public const string JobDispatch = "job.dispatch";
    public const string JobAck = "job.ack";
    public const string JobProgress = "job.progress";
    public const string JobResult = "job.result";
    public const string SecurityReject = "security.reject";
    /// <summary>
    /// Session request, consent, the WebRTC offer, answer and ICE messages, and session end make up
    /// the remote session signaling set.
    /// </summary>
    public const string SessionRequest = "session.request";
    public const string SessionConsent = "session.consent";
    public const string WebrtcOffer = "webrtc.offer";
    public const string WebrtcAnswer = "webrtc.answer";
    public const string WebrtcIce = "webrtc.ice";
    public const string SessionEnd = "session.end";
    public const string MetricsBatch = "metrics.batch";
}
