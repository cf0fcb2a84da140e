/*
 * Chooses how the consent process runs from its command-line arguments. In pipe mode a MainWindow
 * answers prompts that a ConsentPipeClient receives over a named pipe. In lab mode the window
 * shows one prompt read from a JSON file, and the decision is written to a file next to it. With
 * neither argument the process shows a usage message and exits with code 2. Any exception during
 * startup shows an error box and exits with code 1.
 */
using System.IO;
using System.Windows;

namespace NorriNia.Consent;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Explicit shutdown keeps the process alive after the window closes, because Complete
        // closes the window before the awaiting code here has sent or written the decision.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        base.OnStartup(e);

        try
        {
            var parsed = ParseArgs(e.Args);
            // If both flags are given, pipe mode wins and the lab path is ignored.
            if (parsed.PipeName is not null)
            {
                await RunPipeModeAsync(parsed.PipeName).ConfigureAwait(true);
                return;
            }

            if (parsed.LabPromptPath is not null)
            {
                await RunLabModeAsync(parsed.LabPromptPath).ConfigureAwait(true);
                return;
            }

            MessageBox.Show(
                $"{ConsentUiBrand.ProductFullName}\n\n" +
                "Запуск:\n" +
                "  --pipe NorriNia.Consent.{sessionId}\n" +
                "  --lab-prompt path\\to\\prompt.json\n\n" +
                "Окно запускается службой агента для локального разрешения удалённого подключения.",
                ConsentUiBrand.MessageBoxTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown(2);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Не удалось открыть запрос разрешения:\n{ex.Message}",
                ConsentUiBrand.MessageBoxTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private async Task RunPipeModeAsync(string pipeName)
    {
        var window = new MainWindow();
        var client = new Core.Consent.ConsentPipeClient();

        window.Show();

        try
        {
            await client.RunAsync(
                    pipeName,
                    async (prompt, ct) =>
                    {
                        await window.Dispatcher.InvokeAsync(() => window.ApplyPrompt(prompt));
                        return await window.DecisionTask.WaitAsync(ct).ConfigureAwait(true);
                    },
                    CancellationToken.None)
                .ConfigureAwait(true);
            // This is reached only if RunAsync returns normally; if it throws, the exception
            // reaches the catch in OnStartup and the exit code is 1.
            Shutdown(0);
        }
        finally
        {
            // Closing a window that is still visible raises OnClosing, which records a close
            // decision if none was made yet.
            if (window.IsVisible)
                window.Close();
        }
    }

    private async Task RunLabModeAsync(string promptPath)
    {
        var json = await File.ReadAllTextAsync(promptPath).ConfigureAwait(true);
        var prompt = Core.Consent.ConsentPipeClient.ParseLabPromptJson(json);

        var window = new MainWindow();
        window.ApplyPrompt(prompt);
        window.Show();

        try
        {
            var decision = await window.DecisionTask.ConfigureAwait(true);
            var resultJson = Core.Consent.ConsentPipeClient.FormatLabDecisionJson(
                decision,
                prompt.SessionId,
                prompt.DeviceId);
            // For example, prompt.json produces prompt.json.decision.json in the same folder.
            await File.WriteAllTextAsync(promptPath + ".decision.json", resultJson).ConfigureAwait(true);
            Shutdown(0);
        }
        finally
        {
            if (window.IsVisible)
                window.Close();
        }
    }

    /// <summary>
    /// Flags match case-insensitively and take the next argument as their value. A flag given as
    /// the last argument is ignored, a repeated flag keeps its last value, and unknown arguments
    /// are skipped; for example, "--PIPE x --lab-prompt" yields pipe "x" and no lab path.
    /// </summary>
    private static ParsedArgs ParseArgs(string[] args)
    {
        string? pipeName = null;
        string? labPromptPath = null;

        for (var i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--pipe", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                // The pre-increment consumes the value, so it is never tested as a flag itself.
                pipeName = args[++i];
                continue;
            }

            if (string.Equals(args[i], "--lab-prompt", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                labPromptPath = args[++i];
            }
        }

        return new ParsedArgs(pipeName, labPromptPath);
    }

    private sealed record ParsedArgs(string? PipeName, string? LabPromptPath);
}
