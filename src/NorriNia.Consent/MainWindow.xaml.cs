/*
 * Shows one consent prompt and turns the first of several events into a single result exposed
 * through DecisionTask. Accept, Decline, countdown expiry and closing the window all go through
 * Complete. There the _decisionSent flag lets only the first event win; Complete also stops the
 * timer, sets the task and queues the window's close. The 250 ms timer recomputes the time left
 * from the prompt's ExpiresAt on every tick.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Consent;

namespace NorriNia.Consent;

public partial class MainWindow : Window
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting DecisionTask does not resume inside
    /// TrySetResult before Complete has finished.
    /// </summary>
    private readonly TaskCompletionSource<ConsentPromptResult> _decision = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly DispatcherTimer _countdownTimer;
    private ConsentIpcPayload? _prompt;
    private bool _decisionSent;

    public MainWindow()
    {
        InitializeComponent();
        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _countdownTimer.Tick += OnCountdownTick;
        Closing += OnClosing;
    }

    public Task<ConsentPromptResult> DecisionTask => _decision.Task;

    public void ApplyPrompt(ConsentIpcPayload prompt)
    {
        // Callers on other threads are re-dispatched synchronously, so the fields and controls are
        // only touched on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ApplyPrompt(prompt));
            return;
        }

        _prompt = prompt;
        OperatorText.Text = string.IsNullOrWhiteSpace(prompt.OperatorDisplayName)
            ? "Оператор поддержки"
            : prompt.OperatorDisplayName;
        OrgText.Text = string.IsNullOrWhiteSpace(prompt.OrganizationDisplayName)
            ? string.Empty
            : prompt.OrganizationDisplayName;
        OrgText.Visibility = string.IsNullOrEmpty(OrgText.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
        ScopesText.Text = FormatScopes(prompt.Scopes);
        if (!string.IsNullOrWhiteSpace(prompt.TicketId))
        {
            TicketPanel.Visibility = Visibility.Visible;
            TicketText.Text = prompt.TicketId;
        }
        else
        {
            TicketPanel.Visibility = Visibility.Collapsed;
        }

        // This shows the countdown at once instead of after the first tick. A prompt that has
        // already expired completes as Expired right here.
        UpdateCountdown();
        _countdownTimer.Start();
    }

    public static ConsentPromptResult ResolveCloseDecision(
        bool alreadyDecided,
        ConsentPromptResult? prior) =>
        ConsentDecisionRules.OnWindowClosed(alreadyDecided, prior);

    private void OnAcceptClick(object sender, RoutedEventArgs e) =>
        Complete(ConsentPromptResult.Accepted());

    private void OnDeclineClick(object sender, RoutedEventArgs e) =>
        Complete(ConsentPromptResult.Declined());

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // When Complete closes the window, the flag is already set, so no second decision is made.
        if (_decisionSent)
            return;

        Complete(ConsentDecisionRules.OnWindowClosed(false, null));
    }

    private void OnCountdownTick(object? sender, EventArgs e) => UpdateCountdown();

    private void UpdateCountdown()
    {
        // Without a prompt or an expiry time the countdown shows a dash and never expires.
        if (_prompt?.ExpiresAt is not { } expiresAt)
        {
            CountdownText.Text = "—";
            return;
        }

        var remaining = expiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            CountdownText.Text = "00:00";
            Complete(ConsentPromptResult.Expired());
            return;
        }

        // Minutes come from TotalMinutes, so they can exceed 59; for example, 125.4 seconds left
        // gives 2 and 5 and shows "02:05".
        CountdownText.Text = $"{(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";
    }

    private void Complete(ConsentPromptResult result)
    {
        if (_decisionSent)
            return;

        _decisionSent = true;
        _countdownTimer.Stop();
        _decision.TrySetResult(result);

        // The close is queued rather than called directly, so it runs after the current handler
        // returns.
        if (IsVisible)
            Dispatcher.BeginInvoke(Close);
    }

    /// <summary>
    /// Known scope codes become Russian labels and unknown codes pass through unchanged. A null or
    /// empty list gives a dash; for example, ["view","custom"] gives "просмотр экрана, custom".
    /// </summary>
    private static string FormatScopes(IReadOnlyList<string>? scopes)
    {
        if (scopes is null || scopes.Count == 0)
            return "—";

        var labels = new List<string>(scopes.Count);
        foreach (var scope in scopes)
        {
            labels.Add(scope switch
            {
                "view" => "просмотр экрана",
                "input" => "управление вводом",
                "secure_desktop" => "системный рабочий стол",
                _ => scope,
            });
        }

        return string.Join(", ", labels);
    }
}
