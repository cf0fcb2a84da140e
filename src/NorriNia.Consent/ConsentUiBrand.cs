/*
 * Collects the constant UI strings for the consent window: product name, prompt title and button
 * captions. It also holds the palette as hex color strings, and the message box title reuses the
 * product name.
 */
namespace NorriNia.Consent;

public static class ConsentUiBrand
{
    public const string ProductFullName = "WELDADEX Удалённая поддержка";
    public const string PromptTitle = "Запрос удалённого подключения";
    public const string AcceptButton = "Разрешить";
    public const string DeclineButton = "Отклонить";
    public const string MessageBoxTitle = ProductFullName;

    public const string ColorBackground = "#F7F9FA";
    public const string ColorTextPrimary = "#1F2933";
    public const string ColorTextSecondary = "#667784";
    public const string ColorPrimaryAction = "#37627B";
    public const string ColorPrimaryDark = "#29495A";
}
