namespace ProxySwitcher.Core;

internal sealed class PortableUpdateFailure : Exception
{
    internal UpdateFailureCode Code { get; }
    internal int? HttpStatus { get; }
    /// <summary>
    /// The base message is fixed. Specifics travel only in Code and in an HTTP status limited to
    /// 100–599.
    /// </summary>
    internal PortableUpdateFailure(UpdateFailureCode code, int? httpStatus = null)
        : base("Операция обновления не выполнена.")
    {
        Code = code;
        HttpStatus = UpdateDiagnosticSnapshot.ValidHttpStatus(httpStatus);
    }
    /// <summary>
    /// Any other exception maps to Unknown with no HTTP status.
    /// </summary>
    internal static UpdateObservation Observation(UpdateStatus status, string message, Version? version, Exception error) => new(status, message, version)
    {
        FailureCode = error is PortableUpdateFailure { Code: var code } ? code : UpdateFailureCode.Unknown,
        HttpStatus = error is PortableUpdateFailure { HttpStatus: var failureStatus } ? failureStatus : null
    };
}
