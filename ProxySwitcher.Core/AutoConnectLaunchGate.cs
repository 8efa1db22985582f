namespace ProxySwitcher.Core;

/// <summary>
/// Принадлежит mediator'у запуска как ограниченный capability и закрепляет его
/// время жизни за возвращённой задачей.
/// </summary>
public sealed class AutoConnectLaunchGate
{
    private AutoConnectCoordinator? coordinator;
    private int cancelled;

    /// <summary>
    /// Обязательно закрепляет session-owner, если отмена произошла раньше руки.
    /// </summary>
    /// <param name="value">Принадлежащий этой задаче coordinator.</param>
    public void Attach(AutoConnectCoordinator value)
    {
        // CompareExchange makes Attach one-shot: a second coordinator throws instead of replacing
        // the first.
        if (Interlocked.CompareExchange(ref coordinator, value, null) is not null)
        {
            throw new InvalidOperationException("Запрос запуска уже потреблён.");
        }
        // Checked only after publishing the coordinator, so a racing Cancel is seen here or by
        // Cancel itself; the coordinator may receive Cancel twice.
        if (Volatile.Read(ref cancelled) != 0)
        {
            value.Cancel();
        }
    }

    /// <summary>
    /// Навсегда отменяет запрос и конкретный coordinator его текущей попытки.
    /// </summary>
    public void Cancel()
    {
        // The flag is set before reading the coordinator and is never reset.
        Interlocked.Exchange(ref cancelled, 1);
        Volatile.Read(ref coordinator)?.Cancel();
    }

    /// <summary>
    /// Добавляется только к задаче, которая умеет запускать эту попытку.
    /// </summary>
    /// <param name="state">Проверенный state уже владеемой задачи.</param>
    public void ObserveTask(PortableUserAutoStartState state)
    {
        if (!state.AutomaticConnectionEligible)
        {
            Cancel();
        }
    }
}
