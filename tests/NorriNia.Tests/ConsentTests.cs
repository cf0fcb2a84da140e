using System.IO.Pipes;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Consent;

namespace NorriNia.Tests;

public class ConsentTests
{
    /// <summary>
    /// Bounds every await so a stuck pipe fails the test instead of hanging it. It is also the
    /// tolerance for how recent DecidedAt must be.
    /// </summary>
    private static readonly TimeSpan Generous = TimeSpan.FromSeconds(30);

    private static ConsentIpcPayload NewPrompt() => new()
    {
        SessionId = Guid.NewGuid(),
        DeviceId = Guid.NewGuid(),
        CorrelationId = Guid.NewGuid(),
        Scopes = ["view", "input"],
        OperatorDisplayName = "Operator",
        TicketId = "T-1",
        ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(2)
    };

    [Fact]
    public async Task Pipe_client_answers_the_served_prompt_with_the_users_decision()
    {
        var prompt = NewPrompt();
        ConsentPromptResult? result = null;
        // The serve task starts here but is not awaited, so the client below can connect to it. It
        // is awaited only after the client has finished.
        var served = PipeTestServer.ServeOnceAsync(
            ConsentPromptService.PipeNameForSession(prompt.SessionId),
            async (pipe, ct) => result = await new ConsentPromptService().ServeAsync(pipe, prompt, ct),
            CancellationToken.None);

        ConsentIpcPayload? seen = null;
        await new ConsentPipeClient().RunAsync(
            ConsentPromptService.PipeNameForSession(prompt.SessionId),
            (p, _) =>
            {
                seen = p;
                return Task.FromResult(ConsentPromptResult.Accepted());
            },
            CancellationToken.None).WaitAsync(Generous);

        await served.WaitAsync(Generous);
        // result is set inside the serve callback, so it is only read after served has completed.
        Assert.Equal(SessionConsentDecisions.Accepted, result!.Decision);
        Assert.True(DateTimeOffset.UtcNow - result.DecidedAt < Generous);
        Assert.Equal(prompt.SessionId, seen!.SessionId);
        Assert.Equal(["view", "input"], seen.Scopes);
        Assert.Equal("Operator", seen.OperatorDisplayName);
        Assert.Equal(prompt.ExpiresAt, seen.ExpiresAt);
    }

    [Fact]
    public async Task Server_dropping_the_pipe_cancels_the_pending_prompt()
    {
        var prompt = NewPrompt();
        using var withdraw = new CancellationTokenSource();
        var served = PipeTestServer.ServeOnceAsync(
            ConsentPromptService.PipeNameForSession(prompt.SessionId),
            (pipe, ct) => new ConsentPromptService().ServeAsync(pipe, prompt, ct),
            withdraw.Token);

        // RunContinuationsAsynchronously keeps SetResult from running the test's next steps,
        // including withdraw.Cancel, inline on the client's callback.
        var promptShown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var callbackCancelled = false;
        var client = new ConsentPipeClient().RunAsync(
            ConsentPromptService.PipeNameForSession(prompt.SessionId),
            async (_, ct) =>
            {
                promptShown.SetResult();
                try
                {
                    // The callback can only end through its token, so reaching the catch shows the
                    // client cancelled it.
                    await Task.Delay(Timeout.Infinite, ct);
                }
                catch (OperationCanceledException)
                {
                    callbackCancelled = true;
                    // Rethrown so the client never gets an answer for a withdrawn prompt.
                    throw;
                }

                return ConsentPromptResult.Accepted();
            },
            CancellationToken.None);

        await promptShown.Task.WaitAsync(Generous);
        withdraw.Cancel();

        // Withdrawing cancels the server side, the client sees a broken pipe as IOException, and
        // the pending callback is cancelled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => served.WaitAsync(Generous));
        await Assert.ThrowsAsync<IOException>(() => client.WaitAsync(Generous));
        Assert.True(callbackCancelled);
    }

    [Fact]
    public async Task Server_rejects_an_answer_for_another_session()
    {
        var prompt = NewPrompt();
        var served = PipeTestServer.ServeOnceAsync(
            ConsentPromptService.PipeNameForSession(prompt.SessionId),
            (pipe, ct) => new ConsentPromptService().ServeAsync(pipe, prompt, ct),
            CancellationToken.None);

        // A raw pipe instead of ConsentPipeClient, so the test can answer with a session id that
        // does not match the prompt.
        await using var app = new NamedPipeClientStream(
            ".", ConsentPromptService.PipeNameForSession(prompt.SessionId), PipeDirection.InOut, PipeOptions.Asynchronous);
        await app.ConnectAsync((int)Generous.TotalMilliseconds);
        // The prompt frame is read first; the decision is only written after it.
        Assert.NotNull(await ConsentFrameCodec.ReadAsync(app, CancellationToken.None).WaitAsync(Generous));
        await ConsentFrameCodec.WriteAsync(app, ConsentIpcMessageTypes.ConsentDecision, new ConsentIpcPayload
        {
            SessionId = Guid.NewGuid(),
            Decision = SessionConsentDecisions.Accepted,
            DecidedAt = DateTimeOffset.UtcNow
        }, CancellationToken.None);

        // A decision carrying a fresh Guid as its SessionId fails the serve with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => served.WaitAsync(Generous));
    }

    [Fact]
    public void Lab_prompt_parses_and_the_decision_formats_in_the_agent_json_shape()
    {
        var sessionId = Guid.NewGuid();
        var deviceId = Guid.NewGuid();
        var prompt = ConsentPipeClient.ParseLabPromptJson(
            $$"""{"session_id":"{{sessionId}}","device_id":"{{deviceId}}","scopes":["view","secure_desktop"],"operator_display_name":"Op","organization_display_name":"Org","ticket_id":"T-7","expires_at":"2030-01-01T00:00:00Z"}""");

        Assert.Equal(sessionId, prompt.SessionId);
        Assert.Equal(deviceId, prompt.DeviceId);
        Assert.Equal(["view", "secure_desktop"], prompt.Scopes);
        Assert.Equal("Op", prompt.OperatorDisplayName);
        Assert.Equal("Org", prompt.OrganizationDisplayName);
        Assert.Equal("T-7", prompt.TicketId);
        Assert.Equal(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), prompt.ExpiresAt);

        var decided = ConsentPromptResult.Expired();
        var json = ConsentPipeClient.FormatLabDecisionJson(decided, prompt.SessionId, prompt.DeviceId);
        Assert.Contains("\"decision\":\"expired\"", json);

        // The decision JSON is read back with the prompt parser, so both use one shape and
        // DecidedAt survives the round trip.
        var back = ConsentPipeClient.ParseLabPromptJson(json);
        Assert.Equal(sessionId, back.SessionId);
        Assert.Equal(deviceId, back.DeviceId);
        Assert.Equal(SessionConsentDecisions.Expired, back.Decision);
        Assert.Equal(decided.DecidedAt, back.DecidedAt);
    }

    /// <summary>
    /// Closing with no decision yields Declined; closing after an Accepted keeps Accepted.
    /// </summary>
    [Theory]
    [InlineData(false, null, SessionConsentDecisions.Declined)]
    [InlineData(true, SessionConsentDecisions.Accepted, SessionConsentDecisions.Accepted)]
    public void Closing_the_window_is_never_approval_unless_already_accepted(
        bool alreadyDecided,
        string? prior,
        string expected)
    {
        // A null prior stands for "nothing decided yet".
        var priorResult = prior is null ? null : new ConsentPromptResult(prior, DateTimeOffset.UtcNow);

        Assert.Equal(expected, ConsentDecisionRules.OnWindowClosed(alreadyDecided, priorResult).Decision);
    }
}
