// Stand-in for the vendor's REST gateway, the outside server that SupportTicketClient talks to.
// Plain HTTP on 127.0.0.1 (a free port), the two support-ticket routes only: the multipart create
// and the device context, both under a bearer agent token. It keeps what it received and answers
// with the statuses SupportTicketClientMapper knows. Not the real gateway: no storage, no users.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorriNia.Contracts.Json;
using NorriNia.Contracts.Rest;

namespace NorriNia.Stubs.SupportTicketGateway;

/// <summary>One multipart part as it arrived.</summary>
public sealed record ReceivedPart(string Name, string? FileName, byte[] Content);

/// <summary>One ticket the stand-in accepted.</summary>
public sealed record ReceivedTicket(
    string AgentToken,
    string? IdempotencyKey,
    SupportTicketCreateRequest Metadata,
    IReadOnlyList<ReceivedPart> Parts);

public sealed class GatewayServer : IDisposable
{
    public const string CreatePath = "/api/agent/v1/support-tickets";
    public const string ContextPath = "/api/agent/v1/support-tickets/context";

    private readonly IReadOnlyDictionary<string, SupportTicketContextResponse> _devices;
    private readonly HttpListener _listener;
    private readonly object _gate = new();
    private readonly List<ReceivedTicket> _tickets = new();
    private readonly Dictionary<string, (string Fingerprint, int StatusCode, string Json)> _byIdempotencyKey = new();

    /// <param name="devices">Known agent tokens and the context each device answers with.</param>
    public GatewayServer(IReadOnlyDictionary<string, SupportTicketContextResponse> devices)
    {
        _devices = devices;
        _listener = StartOnFreePort(out var baseAddress);
        BaseAddress = baseAddress;
        _ = Task.Run(AcceptLoopAsync);
    }

    public Uri BaseAddress { get; }

    public IReadOnlyList<ReceivedTicket> Tickets
    {
        get
        {
            lock (_gate)
            {
                return _tickets.ToList();
            }
        }
    }

    public void Dispose() => _listener.Close();

    private static HttpListener StartOnFreePort(out Uri baseAddress)
    {
        for (int attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            baseAddress = new Uri($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(baseAddress.ToString());
            try
            {
                listener.Start();
                return listener;
            }
            catch (HttpListenerException) when (attempt < 10)
            {
                // Another process took the port between the probe and the start.
                listener.Close();
            }
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        int status;
        string json;
        try
        {
            string? token = ReadBearer(request.Headers["Authorization"]);
            string path = request.Url!.AbsolutePath;
            if (token is null || !_devices.TryGetValue(token, out var device))
            {
                (status, json) = (401, Error("unauthorized"));
            }
            else if (request.HttpMethod == "GET" && path == ContextPath)
            {
                (status, json) = (200, JsonSerializer.Serialize(device, AgentJson.Options));
            }
            else if (request.HttpMethod == "POST" && path == CreatePath)
            {
                using var buffer = new MemoryStream();
                await request.InputStream.CopyToAsync(buffer).ConfigureAwait(false);
                (status, json) = Create(token, device, request.ContentType, request.Headers["Idempotency-Key"], buffer.ToArray());
            }
            else
            {
                (status, json) = (404, Error("not_found"));
            }
        }
        catch (Exception)
        {
            (status, json) = (500, string.Empty);
        }

        byte[] bytes = Encoding.UTF8.GetBytes(json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        context.Response.Close();
    }

    private (int Status, string Json) Create(
        string token,
        SupportTicketContextResponse device,
        string? contentType,
        string? idempotencyKey,
        byte[] body)
    {
        var parts = MultipartParser.Parse(contentType, body);
        var metadataPart = parts.FirstOrDefault(p => p.Name == SupportTicketMultipartParts.Metadata);
        var metadata = metadataPart is null
            ? null
            : JsonSerializer.Deserialize<SupportTicketCreateRequest>(metadataPart.Content, AgentJson.Options);
        if (metadata is null || !IsValid(metadata, parts))
        {
            return (400, Error("validation_error"));
        }

        if (!device.DeviceBound)
        {
            // No status and no error: the client reads a bare 403 as device_not_bound.
            return (403, "{}");
        }

        if (!device.RequesterResolved && string.IsNullOrWhiteSpace(metadata.Contact))
        {
            return (422, Error("need_contact"));
        }

        // The same key may only come back with the same content (the boundary differs per send).
        string fingerprint = Convert.ToHexString(SHA256.HashData(parts.SelectMany(p => p.Content).ToArray()));
        lock (_gate)
        {
            if (idempotencyKey is not null && _byIdempotencyKey.TryGetValue(idempotencyKey, out var earlier))
            {
                return earlier.Fingerprint == fingerprint
                    ? (earlier.StatusCode, earlier.Json)
                    : (409, Error("idempotency_conflict"));
            }

            string prefix = metadata.RequestKind == SupportTicketRequestKinds.ServiceRequest ? "SR" : "INC";
            string number = $"{prefix}-{_tickets.Count + 1:D6}";
            _tickets.Add(new ReceivedTicket(token, idempotencyKey, metadata, parts));
            string json = JsonSerializer.Serialize(
                new SupportTicketCreateResponse
                {
                    Status = "created",
                    TicketId = Guid.NewGuid().ToString("D"),
                    TicketNumber = number,
                    RequestKind = metadata.RequestKind,
                    Subject = Subject(metadata.Body),
                    Url = new Uri(BaseAddress, "tickets/" + number).ToString(),
                },
                AgentJson.Options);
            if (idempotencyKey is not null)
            {
                _byIdempotencyKey[idempotencyKey] = (fingerprint, 201, json);
            }

            return (201, json);
        }
    }

    /// <summary>
    /// The request rules the gateway holds: schema 2, a known kind, a 5..10000 character body, and
    /// one part per declared attachment with the declared size and SHA-256.
    /// </summary>
    private static bool IsValid(SupportTicketCreateRequest metadata, IReadOnlyList<ReceivedPart> parts)
    {
        string body = metadata.Body.Trim();
        if (metadata.SchemaVersion != 2 || !SupportTicketRequestKinds.IsValid(metadata.RequestKind)
            || body.Length is < 5 or > 10_000)
        {
            return false;
        }

        var declared = metadata.Attachments ?? new List<SupportTicketAttachmentDescriptor>();
        var files = parts.Where(p => p.Name != SupportTicketMultipartParts.Metadata).ToList();
        if (declared.Count != files.Count)
        {
            return false;
        }

        foreach (var descriptor in declared)
        {
            var part = files.FirstOrDefault(p => p.FileName == descriptor.Filename
                && (descriptor.Kind == SupportTicketAttachmentKinds.Screenshot) == (p.Name == SupportTicketMultipartParts.Screenshot));
            if (part is null || part.Content.Length != descriptor.SizeBytes
                || !string.Equals(Convert.ToHexString(SHA256.HashData(part.Content)), descriptor.ContentSha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The body's first line, at most 80 characters.</summary>
    private static string Subject(string body)
    {
        string first = body.Trim().Split('\n')[0].Trim();
        return first.Length > 80 ? first[..80] : first;
    }

    private static string? ReadBearer(string? header)
    {
        const string prefix = "Bearer ";
        return header is not null && header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? header[prefix.Length..].Trim()
            : null;
    }

    private static string Error(string code) =>
        JsonSerializer.Serialize(new SupportTicketCreateResponse { Status = code, Error = code }, AgentJson.Options);
}
