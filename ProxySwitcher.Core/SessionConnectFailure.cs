namespace ProxySwitcher.Core;

/// <summary>
/// Category boundary for connect failures: only deliberate user-facing
/// messages pass through; any other internal text is replaced by a generic
/// message before it reaches the user.
/// </summary>
internal static class SessionConnectFailure
{
    internal const string GenericMessage =
        "Подключение не завершено; ядро и шлюз остановлены. Подробности записаны в журнал. Сетевой маршрут не подтверждён.";

    /// <summary>
    /// Turns a cancellation the caller did not request into an interrupted
    /// operation failure; a real caller cancellation passes through unchanged.
    /// </summary>
    internal static Exception Classify(Exception error, bool actualCallerCancelled)
    {
        // A cancellation the caller did not ask for becomes OperationInterrupted. Display then
        // shows the broker message instead of "cancelled on request".
        if (error is OperationCanceledException && !actualCallerCancelled)
        {
            return new PortableBrokerFailureException(PortableBrokerFailureCode.OperationInterrupted);
        }

        return error;
    }

    /// <summary>
    /// Only these categories expose Message. Any other exception, including internal IOExceptions,
    /// falls through to the generic text.
    /// </summary>
    internal static string Display(Exception error) => error switch
    {
        PortableBrokerFailureException => error.Message,
        UserVisibleException => error.Message,
        OperationCanceledException => "Подключение отменено по запросу.",
        _ => GenericMessage,
    };
}
