using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Json;

namespace NorriNia.Core.Consent;

/// <summary>
/// Consent app end of the per-session consent pipe: reads one <c>consent.prompt</c> from the
/// service, lets the caller ask the user and writes the answer back as <c>consent.decision</c>.
/// </summary>
public sealed class ConsentPipeClient
{
    /// <summary>
    /// Connects to <paramref name="pipeName"/>, reads the prompt and awaits
    /// <paramref name="onPrompt"/>. The token handed to the callback is cancelled when the service
    /// drops the pipe; the call then throws IOException. Returns once the decision is written.
    /// </summary>
    public async Task RunAsync(
        string pipeName,
        Func<ConsentIpcPayload, CancellationToken, Task<ConsentPromptResult>> onPrompt,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        ArgumentNullException.ThrowIfNull(onPrompt);

        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

        ConsentIpcPayload prompt;
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The service sends the prompt as soon as the app connects, so one deadline covers both.
            connect.CancelAfter(ConsentPromptService.ConnectTimeout);
            await pipe.ConnectAsync(connect.Token).ConfigureAwait(false);
            var envelope = await ConsentFrameCodec.ReadAsync(pipe, connect.Token).ConfigureAwait(false)
                ?? throw new IOException("Consent pipe closed before the prompt.");
            if (!string.Equals(envelope.Type, ConsentIpcMessageTypes.ConsentPrompt, StringComparison.Ordinal))
                throw new InvalidDataException($"Expected {ConsentIpcMessageTypes.ConsentPrompt}, got '{envelope.Type}'.");
            prompt = envelope.Payload!;
        }

        ConsentPromptResult result;
        using (var dropped = CancellationTokenSource.CreateLinkedTokenSource(ct))
        using (var stopWatch = new CancellationTokenSource())
        {
            // The service sends nothing after the prompt, so a read that completes means it closed
            // the pipe (or broke the protocol) and is no longer waiting for this decision.
            var watch = WatchForDropAsync(pipe, dropped, stopWatch.Token);
            try
            {
                result = await onPrompt(prompt, dropped.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (dropped.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                throw new IOException("Consent pipe closed by the service before a decision.");
            }
            finally
            {
                stopWatch.Cancel();
                await watch.ConfigureAwait(false);
            }
        }

        var decision = new ConsentIpcPayload
        {
            SessionId = prompt.SessionId,
            DeviceId = prompt.DeviceId,
            CorrelationId = prompt.CorrelationId,
            Decision = result.Decision,
            DecidedAt = result.DecidedAt
        };
        await ConsentFrameCodec.WriteAsync(pipe, ConsentIpcMessageTypes.ConsentDecision, decision, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Lab mode: the prompt file holds a bare <see cref="ConsentIpcPayload"/> in AgentJson form.
    /// </summary>
    public static ConsentIpcPayload ParseLabPromptJson(string json) =>
        JsonSerializer.Deserialize<ConsentIpcPayload>(json, AgentJson.Options)
        ?? throw new InvalidDataException("Lab consent prompt is empty.");

    /// <summary>
    /// Lab mode: the decision in the same payload shape as the pipe's <c>consent.decision</c>.
    /// </summary>
    public static string FormatLabDecisionJson(ConsentPromptResult result, Guid sessionId, Guid deviceId)
    {
        ArgumentNullException.ThrowIfNull(result);
        var payload = new ConsentIpcPayload
        {
            SessionId = sessionId,
            DeviceId = deviceId,
            Decision = result.Decision,
            DecidedAt = result.DecidedAt
        };
        return JsonSerializer.Serialize(payload, AgentJson.Options);
    }

    private static async Task WatchForDropAsync(Stream pipe, CancellationTokenSource dropped, CancellationToken stop)
    {
        try
        {
            await pipe.ReadAsync(new byte[1], stop).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            return;
        }
        catch (IOException)
        {
        }

        dropped.Cancel();
    }
}
