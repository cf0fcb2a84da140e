using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;

namespace NorriNia.DesktopHost.Input;

/// <summary>
/// Окно чата пользователя со специалистом. Работает в отдельном STA-потоке WinForms:
/// входящие реплики показываются с отметкой времени, исходящие уходят через <see cref="MessageSent"/>.
/// </summary>
internal sealed class LabSessionChatWindow : IDisposable
{
    private const string Title = "Служба техподдержки — чат со специалистом";
    private const string SpecialistLabel = "Специалист";
    private const string YouLabel = "Вы";

    private readonly ILogger _logger;
    private readonly object _gate = new();
    private Thread? _uiThread;
    private ManualResetEventSlim? _ready;
    private SynchronizationContext? _uiContext;
    private ChatForm? _form;
    private bool _disposed;

    public LabSessionChatWindow(ILogger logger)
    {
        _logger = logger;
    }

    public event Action<string>? MessageSent;

    /// <summary>
    /// Lazily starts the UI thread on first message; failures are logged, never thrown to the
    /// caller.
    /// </summary>
    public void ShowIncoming(string text)
    {
        try
        {
            EnsureUiThread();
            Post(() =>
            {
                // Read on the UI thread; the form may already be gone if Dispose ran first.
                var form = _form;
                if (form is not null && !form.IsDisposed)
                {
                    form.AppendLine(SpecialistLabel, text);
                    form.Reveal();
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Session chat window show failed.");
        }
    }

    public void Dispose()
    {
        Thread? thread;
        // Only the first Dispose proceeds; later calls return at once.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            thread = _uiThread;
            _uiThread = null;
        }

        // A UI thread still starting publishes its context before it signals ready, so that is
        // awaited first (bounded like EnsureUiThread).
        if (thread is not null)
        {
            _ready?.Wait(TimeSpan.FromSeconds(5));
        }

        // Closing runs on the UI thread because the form may only be touched there; ExitThread
        // ends Application.Run so the thread can be joined.
        if (_uiContext is not null)
        {
            try
            {
                Post(() =>
                {
                    try
                    {
                        _form?.ForceClose();
                    }
                    catch
                    {
                        // ignored
                    }

                    _form = null;
                    Application.ExitThread();
                });
            }
            catch
            {
                // ignored
            }
        }

        // Bounded join: a hung UI thread cannot block disposal for more than 3 seconds.
        if (thread is not null && thread.IsAlive && !thread.Join(TimeSpan.FromSeconds(3)))
        {
            _logger.LogDebug("Session chat UI thread did not exit within timeout.");
        }

        _ready?.Dispose();
        _ready = null;
        _uiContext = null;
    }

    /// <summary>
    /// Throws ObjectDisposedException after Dispose, or TimeoutException if the UI thread is not
    /// ready within 5 seconds.
    /// </summary>
    private void EnsureUiThread()
    {
        ManualResetEventSlim? ready;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A thread already exists, so wait on its existing ready event instead of starting
            // another.
            if (_uiThread is not null)
            {
                ready = _ready;
            }
            else
            {
                ready = new ManualResetEventSlim(false);
                _ready = ready;
                _uiThread = new Thread(UiThreadMain)
                {
                    IsBackground = true,
                    Name = "RemoteAssist.SessionChat.UI"
                };
                // WinForms controls need a single-threaded apartment.
                _uiThread.SetApartmentState(ApartmentState.STA);
                _uiThread.Start();
            }
        }

        // The context is checked as well because UiThreadMain also signals ready on failure,
        // leaving _uiContext null.
        if (!ready!.Wait(TimeSpan.FromSeconds(5)) || _uiContext is null)
        {
            throw new TimeoutException("Session chat UI thread did not become ready.");
        }
    }

    private void UiThreadMain()
    {
        // Captured before work so Set signals the same event EnsureUiThread waits on.
        var ready = _ready;
        try
        {
            var uiContext = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(uiContext);
            var form = new ChatForm(text => MessageSent?.Invoke(text));
            // Forces the handle to exist on this thread so later posted calls marshal correctly
            // while the form is hidden.
            form.CreateControl();
            _form = form;
            _uiContext = uiContext;
            // Signalled only after _form and _uiContext are set, so waiters see both.
            ready?.Set();
            // Message loop without a main form: hiding the chat window does not end the thread.
            Application.Run();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Session chat UI thread failed.");
            // Still released on failure so waiters fail fast instead of waiting out the timeout.
            ready?.Set();
        }
        finally
        {
            _form = null;
            _uiContext = null;
        }
    }

    private void Post(Action action)
    {
        var context = _uiContext ?? throw new InvalidOperationException("Session chat UI context unavailable.");
        // Exceptions from posted actions are logged here, otherwise they would surface on the UI
        // thread.
        context.Post(_ =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Session chat UI action threw.");
            }
        }, null);
    }

    private sealed class ChatForm : Form
    {
        private readonly Action<string> _send;
        private readonly TextBox _history;
        private readonly TextBox _input;
        private bool _forceClose;

        public ChatForm(Action<string> send)
        {
            _send = send;
            Text = Title;
            Font = new Font("Segoe UI", 10F);
            ClientSize = new Size(420, 360);
            MinimumSize = new Size(320, 240);
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = true;
            BackColor = Color.White;

            _history = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(247, 249, 250),
                BorderStyle = BorderStyle.None,
                TabStop = false
            };

            var inputRow = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                ColumnCount = 2,
                Padding = new Padding(6)
            };
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            _input = new TextBox { Dock = DockStyle.Fill };
            _input.KeyDown += (_, e) =>
            {
                // Enter sends; Shift+Enter is left alone, and the key press is suppressed to avoid
                // the beep.
                if (e.KeyCode == Keys.Enter && !e.Shift)
                {
                    e.SuppressKeyPress = true;
                    Send();
                }
            };
            var sendButton = new Button
            {
                Text = "Отправить",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(55, 98, 123),
                ForeColor = Color.White
            };
            sendButton.FlatAppearance.BorderSize = 0;
            sendButton.Click += (_, _) => Send();
            inputRow.Controls.Add(_input, 0, 0);
            inputRow.Controls.Add(sendButton, 1, 0);

            Controls.Add(_history);
            Controls.Add(inputRow);

            // Falls back to a 1280x720 area when there is no primary screen; the window sits 16 px
            // from the bottom-right corner.
            var workingArea = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
            Location = new Point(workingArea.Right - Width - 16, workingArea.Bottom - Height - 16);
        }

        public void AppendLine(string who, string text)
        {
            var stamp = DateTime.Now.ToString("HH:mm");
            _history.AppendText($"[{stamp}] {who}: {text}{Environment.NewLine}");
        }

        public void Reveal()
        {
            if (!Visible)
            {
                Show();
            }

            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }

            // Toggling TopMost brings the window to the front without leaving it pinned above
            // others.
            TopMost = true;
            TopMost = false;
            Activate();
            _ = _input.Focus();
        }

        public void ForceClose()
        {
            _forceClose = true;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The user's close button only hides the window so the chat history survives; only
            // ForceClose truly closes it.
            if (!_forceClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            base.OnFormClosing(e);
        }

        private void Send()
        {
            // Whitespace-only input is dropped without clearing the box.
            var text = _input.Text.Trim();
            if (text.Length == 0)
            {
                return;
            }

            _input.Clear();
            AppendLine(YouLabel, text);
            _send(text);
        }
    }
}
