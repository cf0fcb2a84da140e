namespace NorriNia.Tray;

/// <summary>
/// The tray's texts, and the rules for the tray icon state and for submitting a support ticket.
/// </summary>
public static class TrayUiBrand
{
    /// <summary>
    /// The windows' XAML repeats this title as a literal.
    /// </summary>
    public const string ProductName = "Удалённая помощь";
    public const string MenuOpen = "Открыть";
    public const string MenuAbout = "О программе";
    public const string MenuCreateTicket = "Создать заявку";

    /// <summary>
    /// Tooltips of the tray icon, one per <see cref="TrayNotifyState"/>; Windows cuts a tooltip at
    /// 127 characters.
    /// </summary>
    public const string TooltipNoService = ProductName + ": нет соединения с сервисом";
    public const string TooltipOffline = ProductName + ": нет связи с сервером";
    public const string TooltipOnline = ProductName + ": готов к подключению";
    public const string TooltipSessionActive = ProductName + ": идёт удалённое подключение";

    /// <summary>
    /// The service submits the ticket to the server, so it needs both the pipe to the service and
    /// the service's own link to the server.
    /// </summary>
    public static bool CanSubmitSupportTicket(bool pipeConnected, bool online) => pipeConnected && online;

    /// <summary>
    /// Without the service nothing else is known. A running session is shown whatever the server
    /// link says.
    /// </summary>
    public static TrayNotifyState ResolveNotifyState(bool pipeConnected, bool online, bool sessionActive)
    {
        if (!pipeConnected)
        {
            return TrayNotifyState.NoService;
        }

        if (sessionActive)
        {
            return TrayNotifyState.SessionActive;
        }

        return online ? TrayNotifyState.Online : TrayNotifyState.Offline;
    }
}

/// <summary>What the tray icon shows.</summary>
public enum TrayNotifyState
{
    NoService,
    Offline,
    Online,
    SessionActive,
}
