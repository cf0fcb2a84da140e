// Stand-in for SIPSorcery.Net.RTCDataChannel (SIPSorcery is not served): a channel of an in-process
// peer connection; what one end sends reaches the paired channel at the other end, in order.
namespace SIPSorcery.Net;

public enum DataChannelPayloadProtocols : uint
{
    WebRTC_String = 51,
    WebRTC_Binary = 53,
}

public delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data);

public enum RTCDataChannelState
{
    connecting,
    open,
    closing,
    closed,
}

public class RTCDataChannelInit
{
    public bool? negotiated;
    public ushort? id;
}

public class RTCDataChannel
{
    private readonly object _gate = new();
    private RTCDataChannel _remote;
    private Task _delivery = Task.CompletedTask;

    internal RTCDataChannel(string label, ushort id, bool negotiated)
    {
        this.label = label;
        this.id = id;
        this.negotiated = negotiated;
    }

    public string label { get; }

    public ushort? id { get; }

    public bool negotiated { get; }

    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;

    public event Action onopen;

    public event Action onclose;

    public event OnDataChannelMessageDelegate onmessage;

    public void send(string message) =>
        Deliver(DataChannelPayloadProtocols.WebRTC_String, System.Text.Encoding.UTF8.GetBytes(message ?? string.Empty));

    public void send(byte[] data, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(data);
        Deliver(DataChannelPayloadProtocols.WebRTC_Binary, data.AsSpan(offset, count).ToArray());
    }

    public void close()
    {
        RTCDataChannel remote;
        lock (_gate)
        {
            if (readyState == RTCDataChannelState.closed)
            {
                return;
            }

            readyState = RTCDataChannelState.closed;
            remote = _remote;
            _remote = null;
        }

        onclose?.Invoke();
        remote?.close();
    }

    internal void Open(RTCDataChannel remote)
    {
        lock (_gate)
        {
            _remote = remote;
            readyState = RTCDataChannelState.open;
        }

        onopen?.Invoke();
    }

    private void Deliver(DataChannelPayloadProtocols protocol, byte[] payload)
    {
        lock (_gate)
        {
            if (readyState != RTCDataChannelState.open || _remote is null)
            {
                throw new InvalidOperationException("The data channel is not open.");
            }

            var remote = _remote;
            // Messages are handed over on the thread pool, one after another, like a receive thread.
            _delivery = _delivery.ContinueWith(
                _ => remote.onmessage?.Invoke(remote, protocol, payload),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }
    }
}
