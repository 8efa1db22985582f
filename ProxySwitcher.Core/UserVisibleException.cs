namespace ProxySwitcher.Core;

/// <summary>
/// Carries a deliberate, safe, user-facing refusal reason from deep
/// backend logic up to the desktop's bounded exception-message boundary.
/// The desktop shows <see cref="Exception.Message"/> only for this
/// category (and OperationCanceledException); everything else stays
/// generic, keeping diagnostics-leak safety intact.
/// </summary>
public sealed class UserVisibleException : IOException
{
    /// <summary>
    /// The message is shown to the user verbatim, so pass only text that is meant for display.
    /// </summary>
    public UserVisibleException(string message) : base(message)
    {
    }
}
