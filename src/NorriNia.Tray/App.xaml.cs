using System.Windows;

namespace NorriNia.Tray;

public partial class App : Application
{
    private MainWindow? _window;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Closing the window only hides it and the tray menu has no exit, so the app runs until
        // the user session ends or Shutdown is called.
        _window = new MainWindow();
        MainWindow = _window;
        _window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Removes the tray icon and stops the status pipe client before the process ends; the
        // window is kept in a field because MainWindow no longer holds it once shutdown closed it.
        _window?.Cleanup();
        base.OnExit(e);
    }
}
