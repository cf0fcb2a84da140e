using System.Globalization;
using System.Windows;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Uid;

namespace NorriNia.Tray;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null means no status from the service; every field then shows "—".
    /// </summary>
    public void Apply(AgentStatusSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            StateText.Text = "Нет соединения с сервисом";
            UidText.Text = "—";
            HostnameText.Text = "—";
            AgentVersionText.Text = "—";
            UpdatedText.Text = "—";
            return;
        }

        StateText.Text = snapshot.Online ? "Готов к подключению" : "Нет связи с сервером";
        // Before registration there is no numeric UID yet, only the device GUID.
        var uid = UidFormat.ToDisplay(snapshot.Uid);
        // An empty display string means there is no numeric UID; the short device id takes its
        // place, and OrDash still shows the dash if that is blank too.
        if (uid.Length == 0)
        {
            uid = UidFormat.ShortDeviceId(snapshot.DeviceId);
        }

        UidText.Text = OrDash(uid);
        HostnameText.Text = OrDash(snapshot.Hostname);
        AgentVersionText.Text = OrDash(snapshot.AgentVersion);
        // A default UpdatedAtUtc means the time was never set, so the dash is shown rather than
        // year 1 converted to local time.
        UpdatedText.Text = snapshot.UpdatedAtUtc == default
            ? "—"
            : snapshot.UpdatedAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    }

    private static string OrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    private void OnHyperlinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        MainWindow.OpenUrl(e.Uri.AbsoluteUri);
        e.Handled = true;
    }
}
