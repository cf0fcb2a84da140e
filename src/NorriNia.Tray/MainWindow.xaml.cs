using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Ipc;
using NorriNia.Core.Uid;

namespace NorriNia.Tray;

public partial class MainWindow : Window
{
    /// <summary>
    /// Until a read returns "ok", the toggle is unchecked and disabled.
    /// </summary>
    private bool _unattendedKnown;
    private bool _unattendedEnabled;
    private bool _unattendedBusy;

    private static readonly Brush OnlineBrush = new SolidColorBrush(Color.FromRgb(0x19, 0x87, 0x54));
    private static readonly Brush OfflineBrush = new SolidColorBrush(Color.FromRgb(0x8A, 0x98, 0xA5));
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xDC, 0x35, 0x45));

    private readonly AgentStatusPipeClient _statusClient = new();
    private readonly SessionStopPipeClient _stopClient = new();
    private readonly UnattendedAccessPipeClient _unattendedClient = new();
    private TrayNotifyIcon? _notifyIcon;
    /// <summary>
    /// Guid.Empty means no session. This drives the stop panel, the tray icon state and the
    /// unattended toggle.
    /// </summary>
    private Guid _activeSessionId;
    private bool _stopInProgress;
    private bool _pipeConnected;
    private bool _online;
    private AgentStatusSnapshot? _lastSnapshot;
    private AboutWindow? _aboutWindow;
    private CreateTicketWindow? _createTicketWindow;

    public MainWindow()
    {
        InitializeComponent();
        // Each callback marshals itself onto the UI thread with Dispatcher.Invoke.
        _notifyIcon = new TrayNotifyIcon(ActivateFromTray, ShowAbout, ShowCreateTicket);
        // The UI starts in the no-service state until the first status arrives.
        ApplyDisconnected();
        _statusClient.StatusReceived += OnStatusReceived;
        _statusClient.Start();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing the window only hides it; the process and the tray icon stay alive.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    public async void Cleanup()
    {
        _statusClient.StatusReceived -= OnStatusReceived;
        _notifyIcon?.Dispose();
        _notifyIcon = null;
        await _statusClient.DisposeAsync().ConfigureAwait(false);
    }

    public void ActivateFromTray()
    {
        Dispatcher.Invoke(() =>
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Show();
            Activate();
            Focus();
        });
    }

    public void ShowAbout()
    {
        Dispatcher.Invoke(() =>
        {
            if (_aboutWindow is null)
            {
                _aboutWindow = new AboutWindow();
                // A closed WPF window cannot be shown again, so the field is cleared and the next
                // call builds a new one.
                _aboutWindow.Closed += (_, _) => _aboutWindow = null;
                _aboutWindow.Apply(_lastSnapshot);
                _aboutWindow.Show();
            }
            else if (_aboutWindow.WindowState == WindowState.Minimized)
            {
                _aboutWindow.WindowState = WindowState.Normal;
            }

            _aboutWindow.Activate();
        });
    }

    public void ShowCreateTicket()
    {
        Dispatcher.Invoke(() =>
        {
            try
            {
                if (_createTicketWindow is null)
                {
                    // Evaluated on demand by the ticket window, so it sees the current connection
                    // flags, not the ones at construction.
                    _createTicketWindow = new CreateTicketWindow(
                        () => TrayUiBrand.CanSubmitSupportTicket(_pipeConnected, _online),
                        buildLocalFallback: () =>
                        {
                            var uid = _lastSnapshot?.Uid;
                            // uid is null when no snapshot is held; the host falls back to the
                            // local machine name.
                            var host = string.IsNullOrWhiteSpace(_lastSnapshot?.Hostname)
                                ? Environment.MachineName
                                : _lastSnapshot!.Hostname!;
                            return CreateTicketFormLogic.BuildLocalFallback(uid, host, attachmentFileName: null);
                        });

                    _createTicketWindow.Closed += (_, _) => _createTicketWindow = null;
                    _createTicketWindow.Show();
                }
                else if (_createTicketWindow.WindowState == WindowState.Minimized)
                {
                    _createTicketWindow.WindowState = WindowState.Normal;
                }

                _createTicketWindow.RefreshConnectivityUi();
                _createTicketWindow.RefreshContextFromHostAsync();
                _createTicketWindow.Activate();
            }
            catch (Exception ex)
            {
                // Errors are shown here instead of propagating out of Dispatcher.Invoke into the
                // tray callback.
                MessageBox.Show($"{ex.GetType().Name}: {ex.Message}", "Создать заявку", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        });
    }

    private void OnHyperlinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        OpenUrl(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    private void OnBeldetiaLogoMouseDown(object sender, MouseButtonEventArgs e) => OpenUrl("https://vendor.example");

    internal static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            /* ignore */
        }
    }

    private void OnUidMouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var text = UidText.Text;
            // "—" is the placeholder for an unknown UID and must not be copied.
            if (!string.IsNullOrWhiteSpace(text) && text != "—")
            {
                Clipboard.SetText(text);
                var prevHint = HintText.Text;
                HintText.Text = "UID скопирован в буфер!";
                _ = Task.Delay(2000).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // Restore only if the copy message is still shown, so a status update
                        // within the 2 s is not overwritten.
                        if (HintText.Text == "UID скопирован в буфер!")
                        {
                            HintText.Text = prevHint;
                        }
                    });
                });
            }
        }
        catch
        {
            /* ignore */
        }
    }

    private void OnStatusReceived(object? sender, AgentStatusReceivedEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            // A snapshot that arrives while disconnected is dropped, so About shows nothing rather
            // than stale data.
            _lastSnapshot = e.Connected ? e.Snapshot : null;
            _aboutWindow?.Apply(_lastSnapshot);

            // Connected with a null snapshot is treated as disconnected.
            if (!e.Connected || e.Snapshot is null)
            {
                ApplyDisconnected();
                _createTicketWindow?.RefreshConnectivityUi();
                return;
            }

            ApplySnapshot(e.Snapshot);
            _createTicketWindow?.RefreshConnectivityUi();
        });
    }

    private void ApplyDisconnected()
    {
        OnlineDot.Fill = ErrorBrush;
        OnlineText.Text = "Нет соединения с сервисом";
        UidText.Text = "—";
        HintText.Text = "агент не запущен";
        _pipeConnected = false;
        _online = false;
        _unattendedKnown = false;
        ApplyRemoteAssistState(active: false, Guid.Empty);
        RefreshNotifyIcon();
    }

    private void ApplySnapshot(AgentStatusSnapshot snapshot)
    {
        var uidDisplay = UidFormat.ToDisplay(snapshot.Uid);
        UidText.Text = string.IsNullOrEmpty(uidDisplay) ? "—" : uidDisplay;
        _pipeConnected = true;
        _online = snapshot.Online;

        if (snapshot.Online)
        {
            OnlineDot.Fill = OnlineBrush;
            OnlineText.Text = "Готов к подключению";
            HintText.Text = string.IsNullOrWhiteSpace(snapshot.Hostname)
                ? string.Empty
                : $"Имя компьютера: {snapshot.Hostname}";
        }
        else
        {
            OnlineDot.Fill = OfflineBrush;
            OnlineText.Text = "Нет соединения с сервисом";
            // Offline without a UID means not yet registered. With a UID, the Gateway link is
            // down.
            HintText.Text = string.IsNullOrEmpty(snapshot.Uid)
                ? "ожидание регистрации…"
                : "нет связи с Gateway";
        }

        ApplyRemoteAssistState(snapshot.RemoteAssistActive, snapshot.RemoteAssistSessionId);
        RefreshNotifyIcon();

        // Unattended state is read once per connection: _unattendedKnown stays true until
        // ApplyDisconnected clears it. _unattendedBusy stops a second request while one is
        // pending, since snapshots keep arriving.
        if (!_unattendedKnown && !_unattendedBusy)
        {
            _ = RefreshUnattendedAsync();
        }
    }

    private async Task RefreshUnattendedAsync()
    {
        _unattendedBusy = true;
        ApplyUnattendedUi();
        try
        {
            // Continuation stays on the UI thread because the finally block updates controls.
            var result = await _unattendedClient.GetAsync().ConfigureAwait(true);
            _unattendedEnabled = result.Enabled;
            // Enabled is stored whatever the result, but ApplyUnattendedUi shows it only when the
            // read returned "ok".
            _unattendedKnown = string.Equals(result.Result, UnattendedAccessIpcResults.Ok, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            _unattendedKnown = false;
        }
        finally
        {
            _unattendedBusy = false;
            ApplyUnattendedUi();
        }
    }

    private async void OnUnattendedToggleClick(object sender, RoutedEventArgs e)
    {
        // The click has already flipped IsChecked, so read the requested value before it is reset.
        var want = UnattendedToggle.IsChecked == true;
        // The visual state changes only on a confirmed service response.
        UnattendedToggle.IsChecked = _unattendedEnabled;

        // Ignore clicks while a request is pending, while the state is unknown, or when nothing
        // would change.
        if (_unattendedBusy || !_unattendedKnown || want == _unattendedEnabled)
        {
            return;
        }

        // Only enabling asks for confirmation, with No as the default button. Disabling goes
        // straight to the service.
        if (want)
        {
            var confirm = MessageBox.Show(
                this,
                "Специалист поддержки сможет подключаться к этому компьютеру без вашего подтверждения, " +
                "в том числе когда никто не вошёл в систему.\n\nВключить?",
                "Подключение без подтверждения",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }
        }

        _unattendedBusy = true;
        ApplyUnattendedUi();
        try
        {
            var result = await _unattendedClient.SetAsync(want).ConfigureAwait(true);
            // The service's reported value is taken even on rejection, so the toggle shows the
            // real setting. On "ok" the current hint is kept.
            _unattendedEnabled = result.Enabled;
            HintText.Text = result.Result switch
            {
                UnattendedAccessIpcResults.RejectedSessionActive => "Нельзя включить во время удалённого подключения.",
                UnattendedAccessIpcResults.Ok => HintText.Text,
                _ => "Не удалось изменить настройку.",
            };
        }
        catch (Exception)
        {
            HintText.Text = "Не удалось изменить настройку.";
        }
        finally
        {
            _unattendedBusy = false;
            ApplyUnattendedUi();
        }
    }

    private void ApplyUnattendedUi()
    {
        UnattendedToggle.IsChecked = _unattendedKnown && _unattendedEnabled;
        var sessionBusy = _activeSessionId != Guid.Empty;
        // The toggle works only once the state is known and no request is pending. During an
        // active session it can only be switched off, which matches the service's
        // "rejected_session_active" reply.
        UnattendedToggle.IsEnabled = _unattendedKnown
            && !_unattendedBusy
            && (_unattendedEnabled || !sessionBusy);

        var haveAccess = _unattendedKnown && _unattendedEnabled;
        UnattendedHint.Text = haveAccess
            ? "Специалист поддержки подключается без запроса, в том числе когда никто не вошёл в систему."
            : string.Empty;
        UnattendedHint.Visibility = haveAccess ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshNotifyIcon()
        => _notifyIcon?.Apply(TrayUiBrand.ResolveNotifyState(_pipeConnected, _online, _activeSessionId != Guid.Empty));

    private void ApplyRemoteAssistState(bool active, Guid sessionId)
    {
        var newSessionStarted = active
            && sessionId != Guid.Empty
            && sessionId != _activeSessionId;

        // Inactive always stores Guid.Empty, whatever ID was passed.
        _activeSessionId = active ? sessionId : Guid.Empty;

        if (newSessionStarted && IsVisible && WindowState != WindowState.Minimized)
        {
            WindowState = WindowState.Minimized;
        }

        if (active && sessionId != Guid.Empty)
        {
            RaActivePanel.Visibility = Visibility.Visible;
            // While a stop request is pending, the panel stays visible but the button stays
            // disabled.
            StopButton.IsEnabled = !_stopInProgress;
        }
        else
        {
            RaActivePanel.Visibility = Visibility.Collapsed;
            StopButton.IsEnabled = false;
        }

        ApplyUnattendedUi();
    }

    private async void OnStopClick(object sender, RoutedEventArgs e)
    {
        if (_stopInProgress || _activeSessionId == Guid.Empty)
        {
            return;
        }

        // Captured before the await. Status snapshots can replace _activeSessionId while the stop
        // request is in flight.
        var stopSessionId = _activeSessionId;
        _stopInProgress = true;
        StopButton.IsEnabled = false;
        HintText.Text = "завершение сеанса…";
        try
        {
            var result = await _stopClient.RequestStopAsync(stopSessionId).ConfigureAwait(true);
            if (string.Equals(result, SessionStopIpcResults.Ended, StringComparison.Ordinal))
            {
                // If a different session became active during the await, leave its panel and
                // button alone.
                if (_activeSessionId == stopSessionId || _activeSessionId == Guid.Empty)
                {
                    ApplyRemoteAssistState(active: false, Guid.Empty);
                    RefreshNotifyIcon();
                    HintText.Text = "сеанс завершён";
                }
            }
            else
            {
                HintText.Text = "сеанс уже не активен";
                StopButton.IsEnabled = _activeSessionId != Guid.Empty;
            }
        }
        catch (Exception)
        {
            HintText.Text = "не удалось завершить сеанс";
            StopButton.IsEnabled = _activeSessionId != Guid.Empty;
        }
        finally
        {
            // Whatever branch ran above, the button ends up enabled exactly when some session is
            // still active.
            _stopInProgress = false;
            if (_activeSessionId != Guid.Empty)
            {
                StopButton.IsEnabled = true;
            }
        }
    }
}
