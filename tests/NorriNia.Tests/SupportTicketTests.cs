using System.IO.Pipes;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Rest;
using NorriNia.Core.Ipc;
using NorriNia.Core.SupportTickets;
using NorriNia.Stubs.SupportTicketGateway;

namespace NorriNia.Tests;

/// <summary>
/// Support tickets end to end: the Tray's pipe client, the service's pipe server, the REST client
/// and the stand-in gateway on 127.0.0.1.
/// </summary>
public class SupportTicketTests
{
    private const string Token = "agent-token-1";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The requester name is set only when the requester is resolved.
    /// </summary>
    private static SupportTicketContextResponse Device(bool bound = true, bool requesterResolved = true) => new()
    {
        Online = true,
        DeviceBound = bound,
        Uid = "12345678",
        UidDisplay = "1234-5678",
        Hostname = "pc-1",
        RequesterResolved = requesterResolved,
        RequesterDisplayName = requesterResolved ? "Anna" : null,
    };

    [Fact]
    public async Task Ticket_IsCreatedAndContextRead_ThroughPipeServerRestClientAndGateway()
    {
        // The gateway knows only Token; any other agent token is unknown to it.
        using var gateway = new GatewayServer(new Dictionary<string, SupportTicketContextResponse> { [Token] = Device() });
        using var http = new HttpClient();
        var server = NewPipeServer(http, gateway);
        string name = PipeTestServer.NewPipeName();
        var client = new SupportTicketPipeClient(name);

        // ServeOnceAsync serves one client, so each request below starts its own.
        Task serving = PipeTestServer.ServeOnceAsync(name, server.ServeClientAsync, CancellationToken.None);
        // The body is sent with spaces around it, and the ticket stores it trimmed.
        var created = await client.CreateAsync("req-1", "  Printer does not print  ", null, "incident").WaitAsync(Wait);
        await serving.WaitAsync(Wait);

        Assert.Equal(("created", "INC-000001"), (created.Status, created.TicketNumber));
        Assert.StartsWith(gateway.BaseAddress.ToString(), created.Url);
        var ticket = Assert.Single(gateway.Tickets);
        // The client request id reaches the gateway as the idempotency key.
        Assert.Equal((Token, "req-1"), (ticket.AgentToken, ticket.IdempotencyKey));
        Assert.Equal("Printer does not print", ticket.Metadata.Body);

        serving = PipeTestServer.ServeOnceAsync(name, server.ServeClientAsync, CancellationToken.None);
        var context = await client.GetContextAsync("req-2", CancellationToken.None).WaitAsync(Wait);
        await serving.WaitAsync(Wait);

        Assert.Equal(("ok", true), (context.Status, context.Online));
        Assert.Equal(("1234-5678", "pc-1", "Anna"), (context.UidDisplay, context.Hostname, context.RequesterDisplayName));
    }

    [Fact]
    public async Task EmptyBody_IsRefusedWithValidationError_ByClientAndServer()
    {
        using var gateway = new GatewayServer(new Dictionary<string, SupportTicketContextResponse> { [Token] = Device() });
        using var http = new HttpClient();
        var server = NewPipeServer(http, gateway);
        string name = PipeTestServer.NewPipeName();

        Task serving = PipeTestServer.ServeOnceAsync(name, server.ServeClientAsync, CancellationToken.None);
        // An empty body is refused by the Tray client.
        var local = await new SupportTicketPipeClient(name).CreateAsync("req-1", "", null, "incident").WaitAsync(Wait);
        await serving.WaitAsync(Wait);
        Assert.Equal(("validation_error", "validation_error"), (local.Status, local.ErrorCode));

        // A client that skips the local check meets the same rule in the service.
        serving = PipeTestServer.ServeOnceAsync(name, server.ServeClientAsync, CancellationToken.None);
        // A raw pipe client sends a blank body straight to the service.
        SupportTicketIpcEnvelope? reply;
        await using (var raw = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await raw.ConnectAsync((int)Wait.TotalMilliseconds);
            await SupportTicketFrameCodec.WriteAsync(
                raw, "support_ticket.create", new SupportTicketIpcPayload { ClientRequestId = "req-1", Body = "   " }, CancellationToken.None);
            reply = await SupportTicketFrameCodec.ReadAsync(raw, CancellationToken.None).WaitAsync(Wait);
        }

        await serving.WaitAsync(Wait);
        Assert.Equal(("support_ticket.create.result", "validation_error"), (reply!.Type, reply.Payload!.Status));
        // Neither refusal created a ticket.
        Assert.Empty(gateway.Tickets);
    }

    [Fact]
    public async Task RestClient_SendsScreenshotAndFileAsTheirOwnParts()
    {
        using var gateway = new GatewayServer(new Dictionary<string, SupportTicketContextResponse> { [Token] = Device() });
        using var http = new HttpClient();
        var rest = new SupportTicketClient(http, new SupportTicketClientOptions { GatewayBaseUrl = gateway.BaseAddress });
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        byte[] log = "line 1\nline 2\n"u8.ToArray();

        var result = await rest.CreateAsync(
            Token,
            "req-3",
            "The screen goes black",
            "anna@example.org",
            "service_request",
            attachments:
            [
                Attachment("screenshot", "shot.png", png),
                Attachment("file", "agent.log", log),
            ]).WaitAsync(Wait);

        // The gateway checks each declared size and SHA-256 against its part before it creates.
        Assert.Equal(("created", "SR-000001"), (result.Status, result.TicketNumber));
        var parts = Assert.Single(gateway.Tickets).Parts;
        // The metadata part comes first. The screenshot has its own part name, and files are
        // numbered from 0.
        Assert.Equal(["metadata", "screenshot", "file_0"], parts.Select(p => p.Name));
        Assert.Equal(("shot.png", "agent.log"), (parts[1].FileName, parts[2].FileName));
        Assert.Equal(png, parts[1].Content);
        Assert.Equal(log, parts[2].Content);
    }

    [Theory]
    [InlineData("other-token", true, true, null, "unauthorized")]
    [InlineData(Token, false, true, null, "device_not_bound")]
    [InlineData(Token, true, false, "anna@example.org", "created")]
    public async Task RestClient_MapsTheGatewayAnswer(string token, bool bound, bool resolved, string? contact, string expected)
    {
        using var gateway = new GatewayServer(
            new Dictionary<string, SupportTicketContextResponse> { [Token] = Device(bound, resolved) });
        using var http = new HttpClient();
        var rest = new SupportTicketClient(http, new SupportTicketClientOptions { GatewayBaseUrl = gateway.BaseAddress });

        var result = await rest.CreateAsync(token, "req-4", "Mail does not open", contact, "incident").WaitAsync(Wait);

        Assert.Equal(expected, result.Status);
    }

    private static SupportTicketPipeServer NewPipeServer(HttpClient http, GatewayServer gateway) =>
        new(
            new SupportTicketClient(http, new SupportTicketClientOptions { GatewayBaseUrl = gateway.BaseAddress }),
            () => Token,
            () => null,
            NullLogger.Instance);

    /// <summary>
    /// The declared size and lowercase hex SHA-256 are taken from the bytes themselves, so they
    /// match the part the gateway checks.
    /// </summary>
    private static SupportTicketAttachmentPathValidator.ValidatedAttachment Attachment(string kind, string filename, byte[] bytes) =>
        new(kind, "/staged/" + filename, filename, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes);
}
