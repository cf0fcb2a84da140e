/*
 * Builds and parses length-prefixed JSON frames for the support-ticket pipe. Encode wraps a
 * payload in an envelope stamped with the current schema version, checks its type against the
 * allowlist and its size, and prepends a 4-byte little-endian length. ReadAsync reverses this: it
 * reads the prefix and body exactly and rejects bad lengths, JSON, schema versions or types with
 * InvalidDataException. The two Validate methods check payload fields before sending and return
 * null when valid or an error code string otherwise. MaxFrameBytes from SupportTicketPipe bounds
 * the JSON body on both the write and the read side.
 */
using System.Text.Json;
using Contracts = NorriNia.Contracts;
using NorriNia.Core.SupportTickets;
using NorriNia.Contracts.Json;
using NorriNia.Contracts.Ipc;

namespace NorriNia.Core.Ipc;

/// <summary>Length-prefixed JSON frames for the support-ticket IPC envelope (fixed <c>schema_version</c>).</summary>
public static class SupportTicketFrameCodec
{
    public static byte[] Encode(string type, SupportTicketIpcPayload payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentNullException.ThrowIfNull(payload);
        if (!SupportTicketIpcMessageTypes.IsAllowed(type))
        {
            throw new InvalidOperationException($"Disallowed support-ticket IPC type '{type}'.");
        }

        var envelope = new SupportTicketIpcEnvelope
        {
            SchemaVersion = Contracts.ContractVersions.SupportTicketIpcSchemaVersion,
            Type = type,
            Payload = payload
        };

        byte[] json = JsonSerializer.SerializeToUtf8Bytes(envelope, AgentJson.Options);
        // The limit covers only the JSON body, not the 4-byte prefix, which matches the check on
        // the read side.
        if (json.Length > SupportTicketPipe.MaxFrameBytes)
        {
            throw new InvalidOperationException(
                $"support-ticket IPC frame exceeds {SupportTicketPipe.MaxFrameBytes} bytes.");
        }

        // Example: a 10-byte JSON body gives a 14-byte frame whose first bytes are 0A 00 00 00,
        // followed by the 10 JSON bytes.
        byte[] frame = new byte[4 + json.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0, 4), (uint)json.Length);
        json.CopyTo(frame.AsSpan(4));
        return frame;
    }

    public static async Task WriteAsync(
        Stream stream,
        string type,
        SupportTicketIpcPayload payload,
        CancellationToken ct)
    {
        byte[] frame = Encode(type, payload);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        // The flush after the single write keeps the frame from being left buffered while the
        // caller waits on ReadAsync.
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    public static async Task<SupportTicketIpcEnvelope?> ReadAsync(Stream stream, CancellationToken ct)
    {
        byte[] lenBuf = new byte[4];
        // Null here means the stream ended cleanly before a new frame began; a partial prefix
        // throws EndOfStreamException inside ReadExactAsync.
        if (!await ReadExactAsync(stream, lenBuf, ct).ConfigureAwait(false)) return null;

        uint declared = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(lenBuf);
        // Zero and anything over MaxFrameBytes are rejected before allocating, so a corrupt prefix
        // cannot force a large buffer.
        if (declared == 0 || declared > SupportTicketPipe.MaxFrameBytes)
        {
            throw new InvalidDataException(
                $"Rejected support-ticket IPC frame length {declared} (max {SupportTicketPipe.MaxFrameBytes}).");
        }

        var body = new byte[(int)declared];
        // If the stream ends before any body byte arrives, this also returns null; ending partway
        // through the body throws instead.
        if (!await ReadExactAsync(stream, body, ct).ConfigureAwait(false)) return null;

        SupportTicketIpcEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<SupportTicketIpcEnvelope>(body, AgentJson.Options);
        }
        catch (JsonException ex)
        {
            // JSON errors are rewrapped so callers only have to handle InvalidDataException for
            // bad frame contents.
            throw new InvalidDataException("Malformed support-ticket IPC JSON.", ex);
        }

        if (envelope is null)
        {
            throw new InvalidDataException("support-ticket IPC envelope deserialized to null.");
        }

        // The version must match exactly; no range of versions is accepted.
        if (envelope.SchemaVersion != Contracts.ContractVersions.SupportTicketIpcSchemaVersion)
        {
            throw new InvalidDataException(
                $"Unsupported support-ticket IPC schema_version {envelope.SchemaVersion}.");
        }

        // Even a correctly versioned frame is rejected unless its type is on the same allowlist
        // that Encode uses.
        if (string.IsNullOrWhiteSpace(envelope.Type) || !SupportTicketIpcMessageTypes.IsAllowed(envelope.Type))
        {
            throw new InvalidDataException(
                $"Disallowed or missing support-ticket IPC type '{envelope.Type}'.");
        }

        return envelope;
    }

    /// <summary>
    /// Returns null when the create payload is acceptable and an error code otherwise. The body is
    /// trimmed before its length is checked, so surrounding whitespace does not count toward the
    /// bounds.
    /// </summary>
    public static string? ValidateCreatePayload(SupportTicketIpcPayload? payload)
    {
        if (payload is null) return "validation_error";
        if (!SupportTicketAttachmentPathValidator.TryNormalizeClientRequestId(payload.ClientRequestId, out _))
        {
            return "validation_error";
        }

        string body = (payload.Body ?? string.Empty).Trim();
        if (body.Length is < SupportTicketIpcBounds.BodyMinLength or > SupportTicketIpcBounds.BodyMaxLength) return "validation_error";

        // A null contact is allowed, but a supplied one must have non-whitespace content and fit
        // ContactMaxLength after trimming.
        if (payload.Contact is not null)
        {
            string contact = payload.Contact.Trim();
            if (contact.Length == 0 || contact.Length > SupportTicketIpcBounds.ContactMaxLength) return "validation_error";
        }

        // A blank request kind is skipped here; only a non-blank one must be a recognised kind.
        if (!string.IsNullOrWhiteSpace(payload.RequestKind)
            && !Contracts.Rest.SupportTicketRequestKinds.IsValid(payload.RequestKind))
        {
            return "validation_error";
        }

        // Attachment metadata is checked last, and that check's result becomes this method's
        // result.
        return SupportTicketAttachmentPathValidator.ValidateMetadataOnly(payload.Attachments);
    }

    /// <summary>
    /// A context request only needs a client request id that the path validator can normalize.
    /// </summary>
    public static string? ValidateContextPayload(SupportTicketIpcPayload? payload)
    {
        if (payload is null) return "validation_error";
        if (!SupportTicketAttachmentPathValidator.TryNormalizeClientRequestId(payload.ClientRequestId, out _))
        {
            return "validation_error";
        }

        return null;
    }

    /// <summary>
    /// Unlike Encode, this neither checks the type against the allowlist nor enforces
    /// MaxFrameBytes, and it returns text without a length prefix.
    /// </summary>
    public static string SerializeEnvelopeJson(string type, SupportTicketIpcPayload payload)
    {
        var envelope = new SupportTicketIpcEnvelope
        {
            SchemaVersion = Contracts.ContractVersions.SupportTicketIpcSchemaVersion,
            Type = type,
            Payload = payload
        };
        return JsonSerializer.Serialize(envelope, AgentJson.Options);
    }

    /// <summary>
    /// Loops because a stream read may return fewer bytes than requested. Returns false only when
    /// the stream ends before the first byte, and throws if the stream ends partway through the
    /// buffer.
    /// </summary>
    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct)
                .ConfigureAwait(false);
            if (read == 0)
            {
                if (offset == 0) return false;
                throw new EndOfStreamException("Truncated support-ticket IPC frame.");
            }

            offset += read;
        }

        return true;
    }
}
