using System.Drawing;
using System.Windows.Forms;

namespace NorriNia.Tray;

/// <summary>
/// The icon in the notification area: a double-click opens the main window, the menu opens it,
/// About or the ticket form. Created and used on the WPF UI thread, whose dispatcher pumps the
/// icon's messages.
/// </summary>
internal sealed class TrayNotifyIcon : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ContextMenuStrip _menu;
    private readonly Icon _icon;

    public TrayNotifyIcon(Action activate, Action showAbout, Action showCreateTicket)
    {
        // The art is a blank placeholder, the same for every state; the tooltip carries the state.
        var resource = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/tray.ico", UriKind.Absolute));
        using (var stream = resource.Stream)
        {
            _icon = new Icon(stream);
        }

        _menu = new ContextMenuStrip();
        _menu.Items.Add(TrayUiBrand.MenuOpen, null, (_, _) => activate());
        _menu.Items.Add(TrayUiBrand.MenuCreateTicket, null, (_, _) => showCreateTicket());
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(TrayUiBrand.MenuAbout, null, (_, _) => showAbout());

        _notifyIcon = new NotifyIcon
        {
            Icon = _icon,
            Text = TrayUiBrand.TooltipNoService,
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _notifyIcon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                activate();
            }
        };
    }

    public void Apply(TrayNotifyState state)
    {
        _notifyIcon.Text = state switch
        {
            TrayNotifyState.Online => TrayUiBrand.TooltipOnline,
            TrayNotifyState.Offline => TrayUiBrand.TooltipOffline,
            TrayNotifyState.SessionActive => TrayUiBrand.TooltipSessionActive,
            _ => TrayUiBrand.TooltipNoService,
        };
    }

    public void Dispose()
    {
        // Hidden first, so the icon leaves the notification area at once instead of on the next
        // mouse-over.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menu.Dispose();
        _icon.Dispose();
    }
}
