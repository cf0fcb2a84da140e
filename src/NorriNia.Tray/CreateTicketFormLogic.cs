using System.Security.Cryptography;
using System.Text;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.SupportTickets;
using NorriNia.Core.Uid;

namespace NorriNia.Tray;

/// <summary>
/// The ticket form's rules that need no window: the local fallback text, the user text for a
/// create result and the staging of an attachment where the service looks for it.
/// </summary>
public static class CreateTicketFormLogic
{
    /// <summary>
    /// Text the user can pass on to support some other way when the ticket cannot go through the
    /// service. An unknown UID is shown as "—", as in the main window.
    /// </summary>
    public static string BuildLocalFallback(string? uid, string host, string? attachmentFileName)
    {
        var uidDisplay = UidFormat.ToDisplay(uid);
        var text = new StringBuilder()
            .AppendLine("Сейчас заявку нельзя отправить через агент.")
            .AppendLine("Сообщите в поддержку эти данные и описание проблемы:")
            .AppendLine($"UID: {(uidDisplay.Length == 0 ? "—" : uidDisplay)}")
            .Append($"Компьютер: {host}");
        if (!string.IsNullOrWhiteSpace(attachmentFileName))
        {
            text.AppendLine().Append($"Вложение: {attachmentFileName}");
        }

        return text.ToString();
    }

    /// <summary>
    /// The service's own short message is meant for the user and is preferred over the generic
    /// text of a failed status.
    /// </summary>
    public static string DescribeResult(SupportTicketIpcPayload result)
    {
        if (string.Equals(result.Status, SupportTicketIpcStatuses.Created, StringComparison.Ordinal))
        {
            return string.IsNullOrWhiteSpace(result.TicketNumber)
                ? "Заявка создана."
                : $"Заявка {result.TicketNumber} создана.";
        }

        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            return result.Message;
        }

        return result.Status switch
        {
            SupportTicketIpcStatuses.NeedContact => "Укажите контакт для связи: e-mail или телефон.",
            SupportTicketIpcStatuses.AmbiguousMatch => "По этому контакту найдено несколько заявителей. Укажите e-mail.",
            SupportTicketIpcStatuses.DeviceNotBound => "Компьютер не привязан к организации.",
            SupportTicketIpcStatuses.FeatureNotAvailable => "Создание заявок недоступно.",
            SupportTicketIpcStatuses.RateLimited => "Слишком много заявок. Повторите позже.",
            SupportTicketIpcStatuses.ValidationError =>
                $"Проверьте заявку: текст от {SupportTicketIpcBounds.BodyMinLength} до {SupportTicketIpcBounds.BodyMaxLength} символов, " +
                $"контакт до {SupportTicketIpcBounds.ContactMaxLength} символов.",
            SupportTicketIpcStatuses.IdempotencyConflict => "Эта заявка уже отправлена. Откройте форму заново.",
            SupportTicketIpcStatuses.Unauthorized => "Агент не авторизован на сервере.",
            _ => "Сервер поддержки недоступен. Повторите позже.",
        };
    }

    /// <summary>
    /// Writes the file into the ticket's own folder, the one the service's attachment check
    /// expects for this user and request id, and describes it with its size and SHA-256.
    /// </summary>
    public static SupportTicketIpcAttachment StageAttachment(
        string clientRequestId,
        string kind,
        string filename,
        byte[] content)
    {
        // No SID: the Tray runs as the interactive user, whose LocalAppData the service resolves.
        if (!SupportTicketAttachmentPathValidator.TryResolveExpectedRoot(clientRequestId, null, out var root, out _))
        {
            throw new ArgumentException($"Invalid client request id '{clientRequestId}'.", nameof(clientRequestId));
        }

        Directory.CreateDirectory(root);
        var path = Path.Combine(root, filename);
        File.WriteAllBytes(path, content);
        return new SupportTicketIpcAttachment
        {
            Kind = kind,
            Path = path,
            Filename = filename,
            SizeBytes = content.Length,
            ContentSha256 = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant(),
        };
    }
}
