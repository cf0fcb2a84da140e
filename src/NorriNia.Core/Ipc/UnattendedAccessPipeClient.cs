using NorriNia.Contracts.Ipc;

namespace NorriNia.Core.Ipc;

/// <summary>
/// Named-pipe client: the Tray reads and changes the unattended-access flag held by the service.
/// One command per connection; the reply is always <c>unattended.state</c>.
/// </summary>
public sealed class UnattendedAccessPipeClient
{
    private readonly string _pipeName;

    public UnattendedAccessPipeClient()
        : this(UnattendedAccessPipe.PipeName)
    {
    }

    internal UnattendedAccessPipeClient(string pipeName)
    {
        _pipeName = pipeName;
    }

    /// <summary>Current flag; Result is "ok" unless the service refused the caller.</summary>
    public Task<UnattendedAccessIpcPayload> GetAsync(CancellationToken ct = default) =>
        SendAsync(UnattendedAccessIpcMessageTypes.Get, new UnattendedAccessIpcPayload(), ct);

    /// <summary>
    /// Enabled in the reply is the flag after the request, also when Result reports a refusal.
    /// </summary>
    public Task<UnattendedAccessIpcPayload> SetAsync(bool enabled, CancellationToken ct = default) =>
        SendAsync(UnattendedAccessIpcMessageTypes.Set, new UnattendedAccessIpcPayload { Enabled = enabled }, ct);

    private async Task<UnattendedAccessIpcPayload> SendAsync(string type, UnattendedAccessIpcPayload request, CancellationToken ct)
    {
        // One deadline covers connect, write and read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(UnattendedAccessPipe.RequestTimeout);
        await using var pipe = await PipeFrameIo.ConnectAsync(_pipeName, UnattendedAccessPipe.ConnectTimeout, timeout.Token)
            .ConfigureAwait(false);

        await UnattendedAccessFrameCodec.WriteAsync(pipe, type, request, timeout.Token).ConfigureAwait(false);
        var response = await UnattendedAccessFrameCodec.ReadAsync(pipe, timeout.Token).ConfigureAwait(false)
            ?? throw new InvalidDataException("Unattended access pipe closed before the state reply.");

        if (!string.Equals(response.Type, UnattendedAccessIpcMessageTypes.State, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Expected unattended.state, got '{response.Type}'.");
        }

        return response.Payload ?? throw new InvalidDataException("unattended.state payload is missing.");
    }
}
