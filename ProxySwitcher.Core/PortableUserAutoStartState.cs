/*
 * Immutable snapshot of a portable copy's autostart setting, with the derived eligibility for
 * automatic connection and the user-facing message.
 */
namespace ProxySwitcher.Core;

public sealed record PortableUserAutoStartState(
    bool? Enabled,
    bool CanEnable,
    bool CanDisable,
    PortableAutoStartError Error)
{
    /// <summary>
    /// Enabled must be exactly true, because null means the state is unknown.
    /// </summary>
    public bool AutomaticConnectionEligible =>
        Enabled == true && CanEnable && Error == PortableAutoStartError.None;

    /// <summary>
    /// The default arm covers None and any other error value, and chooses the text from Enabled, so
    /// null shows as disabled.
    /// </summary>
    public string Message => Error switch
    {
        PortableAutoStartError.TokenIneligible =>
            "Включение автозапуска недоступно для текущего токена Windows. Существующую проверенную запись можно выключить.",
        PortableAutoStartError.SourceInvalid =>
            "Папка приложения не прошла проверку. Включение недоступно; существующую запись автозапуска можно выключить.",
        PortableAutoStartError.Unavailable =>
            "Не удалось подтвердить состояние автозапуска. Проверьте настройку повторно; состояние неизвестно.",
        _ => Enabled == true
            ? "Автозапуск этой копии включён для вашей учётной записи."
            : "Автозапуск этой копии выключен."
    };
}
