using System.Drawing.Imaging;
using System.Windows;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Rest;
using NorriNia.Core.Ipc;

namespace NorriNia.Tray;

/// <summary>
/// The ticket form. It submits through the service's support-ticket pipe and, when that is not
/// possible, shows the local fallback text to pass on by other means.
/// </summary>
public partial class CreateTicketWindow : Window
{
    private const string ScreenshotFilename = "screenshot.png";

    private readonly Func<bool> _canSubmit;
    private readonly Func<string> _buildLocalFallback;
    private readonly SupportTicketPipeClient _client = new();
    /// <summary>
    /// One id per form: it names the staging folder of the attachments and lets the service
    /// recognise a repeated submit of the same ticket.
    /// </summary>
    private readonly string _clientRequestId = Guid.NewGuid().ToString("N");
    private SupportTicketIpcAttachment? _screenshot;
    private bool _submitting;
    private bool _created;
    private bool _submitFailed;

    public CreateTicketWindow(Func<bool> canSubmit, Func<string> buildLocalFallback)
    {
        InitializeComponent();
        _canSubmit = canSubmit;
        _buildLocalFallback = buildLocalFallback;
    }

    /// <summary>
    /// Submit is offered only while the service can take the ticket; otherwise the fallback text
    /// is shown. After a failed submit the text stays, so the next status push does not hide it.
    /// </summary>
    public void RefreshConnectivityUi()
    {
        var canSubmit = _canSubmit();
        SubmitButton.IsEnabled = canSubmit && !_submitting && !_created;
        if (canSubmit && !_submitFailed)
        {
            FallbackPanel.Visibility = Visibility.Collapsed;
            return;
        }

        FallbackText.Text = _buildLocalFallback();
        FallbackPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Fills the header from the service's view of this device and user. Errors leave the header
    /// as it is; the form still works without it.
    /// </summary>
    public async void RefreshContextFromHostAsync()
    {
        try
        {
            var context = await _client.GetContextAsync(_clientRequestId, CancellationToken.None).ConfigureAwait(true);
            var lines = new List<string>();
            if (context.RequesterResolved == true && !string.IsNullOrWhiteSpace(context.RequesterDisplayName))
            {
                lines.Add($"Заявитель: {context.RequesterDisplayName}");
            }

            if (!string.IsNullOrWhiteSpace(context.OrganizationName))
            {
                lines.Add($"Организация: {context.OrganizationName}");
            }

            if (!string.IsNullOrWhiteSpace(context.Hostname))
            {
                lines.Add($"Компьютер: {context.Hostname}");
            }

            var uid = string.IsNullOrWhiteSpace(context.UidDisplay) ? context.Uid : context.UidDisplay;
            if (!string.IsNullOrWhiteSpace(uid))
            {
                lines.Add($"UID: {uid}");
            }

            ContextText.Text = string.Join(Environment.NewLine, lines);
        }
        catch (Exception)
        {
            /* ignore */
        }
    }

    private async void OnScreenshotClick(object sender, RoutedEventArgs e)
    {
        // The form is hidden so it is neither covered by the overlay's selection nor captured.
        Hide();
        try
        {
            if (!RegionSelectOverlay.TrySelect(out var bounds))
            {
                return;
            }

            // The overlay must be gone from the screen before its region is copied.
            await Task.Delay(200).ConfigureAwait(true);
            var png = CaptureScreenPng(bounds);
            if (!ScreenshotRedactWindow.TryRedact(png, out var redacted))
            {
                return;
            }

            _screenshot = CreateTicketFormLogic.StageAttachment(
                _clientRequestId,
                SupportTicketAttachmentKinds.Screenshot,
                ScreenshotFilename,
                redacted);
            ScreenshotText.Text = $"{ScreenshotFilename}, {bounds.Width}×{bounds.Height}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Не удалось сделать снимок экрана: {ex.Message}";
        }
        finally
        {
            Show();
            Activate();
        }
    }

    private static byte[] CaptureScreenPng(System.Drawing.Rectangle bounds)
    {
        using var bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
        }

        using var ms = new MemoryStream();
        bitmap.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    private async void OnSubmitClick(object sender, RoutedEventArgs e)
    {
        if (_submitting || _created)
        {
            return;
        }

        if (!_canSubmit())
        {
            RefreshConnectivityUi();
            return;
        }

        _submitting = true;
        RefreshConnectivityUi();
        StatusText.Text = "Отправка…";
        try
        {
            var result = await _client.CreateAsync(
                    _clientRequestId,
                    BodyBox.Text,
                    ContactBox.Text,
                    ServiceRequestRadio.IsChecked == true
                        ? SupportTicketRequestKinds.ServiceRequest
                        : SupportTicketRequestKinds.Incident,
                    _screenshot is null ? null : [_screenshot])
                .ConfigureAwait(true);

            StatusText.Text = CreateTicketFormLogic.DescribeResult(result);
            _created = string.Equals(result.Status, SupportTicketIpcStatuses.Created, StringComparison.Ordinal);
            _submitFailed = result.Status is SupportTicketIpcStatuses.Unavailable or SupportTicketIpcStatuses.Error;
            if (_created && Uri.TryCreate(result.Url, UriKind.Absolute, out var url))
            {
                TicketLink.NavigateUri = url;
                TicketLinkText.Visibility = Visibility.Visible;
            }
        }
        catch (Exception)
        {
            // The service could not be reached or answered out of protocol.
            StatusText.Text = "Не удалось отправить заявку.";
            _submitFailed = true;
        }
        finally
        {
            _submitting = false;
            RefreshConnectivityUi();
        }
    }

    private void OnTicketLinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        MainWindow.OpenUrl(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
