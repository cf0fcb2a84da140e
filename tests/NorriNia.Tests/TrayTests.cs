using NorriNia.Contracts.Rest;
using NorriNia.Core.SupportTickets;
using NorriNia.Tray;

namespace NorriNia.Tests;

public class TrayTests
{
    /// <summary>
    /// Without the service pipe the state is NoService whatever else holds. An active session wins
    /// over online or offline.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, TrayNotifyState.NoService)]
    [InlineData(true, false, true, TrayNotifyState.SessionActive)]
    [InlineData(true, false, false, TrayNotifyState.Offline)]
    [InlineData(true, true, false, TrayNotifyState.Online)]
    public void ResolveNotifyState_PutsServiceFirstThenSession(bool pipeConnected, bool online, bool sessionActive, TrayNotifyState expected)
    {
        Assert.Equal(expected, TrayUiBrand.ResolveNotifyState(pipeConnected, online, sessionActive));
    }

    /// <summary>
    /// Both the service pipe and the server link are needed.
    /// </summary>
    [Theory]
    [InlineData(true, true, true)]
    [InlineData(false, true, false)]
    [InlineData(true, false, false)]
    public void CanSubmitSupportTicket_NeedsServiceAndServerLink(bool pipeConnected, bool online, bool expected)
    {
        Assert.Equal(expected, TrayUiBrand.CanSubmitSupportTicket(pipeConnected, online));
    }

    [Fact]
    public void BuildLocalFallback_ShowsDashedUidAndHost()
    {
        // The 8-digit UID is shown as two groups of 4. With no file name there is no attachment
        // line.
        var text = CreateTicketFormLogic.BuildLocalFallback("12345678", "PC-01", attachmentFileName: null);

        Assert.Contains("UID: 1234-5678", text);
        Assert.Contains("Компьютер: PC-01", text);
        Assert.DoesNotContain("Вложение", text);
    }

    [Fact]
    public void BuildLocalFallback_UnknownUidIsDash()
    {
        var text = CreateTicketFormLogic.BuildLocalFallback(null, "PC-01", attachmentFileName: null);

        // An unknown UID shows as a dash.
        Assert.Contains("UID: —", text);
    }

    [Fact]
    public void StageAttachment_WritesWhereTheServiceChecksAndDescribesTheFile()
    {
        // A unique request id gives a root of its own, which finally removes.
        var clientRequestId = "tray-test-" + Guid.NewGuid().ToString("N");
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        // The root is resolved before staging, so finally can remove it even if staging throws.
        Assert.True(SupportTicketAttachmentPathValidator.TryResolveExpectedRoot(clientRequestId, null, out var root, out _));
        try
        {
            var attachment = CreateTicketFormLogic.StageAttachment(
                clientRequestId, SupportTicketAttachmentKinds.Screenshot, "screenshot.png", png);

            Assert.True(SupportTicketAttachmentPathValidator.TryValidatePathUnderRoot(attachment.Path, root, out _));
            Assert.Null(SupportTicketAttachmentPathValidator.ValidateMetadataOnly([attachment]));
            Assert.Equal(png, File.ReadAllBytes(attachment.Path));
            Assert.Equal(png.Length, attachment.SizeBytes);
            Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(png)).ToLowerInvariant(), attachment.ContentSha256);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
