using System.Windows;

namespace NorriNia.Tray;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Closing the window only hides it and the tray menu has no exit, so the app runs until
        // the user session ends or Shutdown is called.
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Removes the tray icon and stops the status pipe client before the process ends.
        (MainWindow as MainWindow)?.Cleanup();
        base.OnExit(e);
    }
}
