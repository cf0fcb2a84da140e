// Part of the stand-in for the vendor's REST gateway (see GatewayServer.cs): reads the
// multipart/form-data body of the support-ticket create.
using System.Net.Http.Headers;
using System.Text;

namespace NorriNia.Stubs.SupportTicketGateway;

internal static class MultipartParser
{
    /// <summary>
    /// Splits a multipart/form-data body into its parts; a missing boundary gives no parts.
    /// </summary>
    public static IReadOnlyList<ReceivedPart> Parse(string? contentType, byte[] body)
    {
        var parts = new List<ReceivedPart>();
        if (contentType is null || !MediaTypeHeaderValue.TryParse(contentType, out var mediaType))
        {
            return parts;
        }

        string? boundary = mediaType.Parameters
            .FirstOrDefault(p => string.Equals(p.Name, "boundary", StringComparison.OrdinalIgnoreCase))?.Value?.Trim('"');
        if (string.IsNullOrEmpty(boundary))
        {
            return parts;
        }

        byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
        int start = IndexOf(body, delimiter, 0);
        while (start >= 0)
        {
            int afterDelimiter = start + delimiter.Length;
            // "--" right after a delimiter closes the body.
            if (afterDelimiter + 1 < body.Length && body[afterDelimiter] == '-' && body[afterDelimiter + 1] == '-')
            {
                break;
            }

            int headersStart = afterDelimiter + 2;
            int headersEnd = IndexOf(body, headerEnd, headersStart);
            int next = IndexOf(body, delimiter, headersStart);
            if (headersEnd < 0 || next < 0)
            {
                break;
            }

            string headers = Encoding.UTF8.GetString(body, headersStart, headersEnd - headersStart);
            int contentStart = headersEnd + headerEnd.Length;
            // The CRLF before the next delimiter belongs to the delimiter.
            int contentLength = Math.Max(0, next - 2 - contentStart);
            parts.Add(ToPart(headers, body.AsSpan(contentStart, contentLength).ToArray()));
            start = next;
        }

        return parts;
    }

    private static ReceivedPart ToPart(string headers, byte[] content)
    {
        string name = string.Empty;
        string? fileName = null;
        foreach (string line in headers.Split("\r\n"))
        {
            int colon = line.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }

            string key = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();
            if (key.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase)
                     && ContentDispositionHeaderValue.TryParse(value, out var disposition))
            {
                name = disposition.Name?.Trim('"') ?? string.Empty;
                fileName = disposition.FileNameStar ?? disposition.FileName?.Trim('"');
            }
        }

        return new ReceivedPart(name, fileName, content);
    }

    private static int IndexOf(byte[] haystack, byte[] needle, int from)
    {
        int found = haystack.AsSpan(Math.Min(from, haystack.Length)).IndexOf(needle);
        return found < 0 ? -1 : found + from;
    }
}
