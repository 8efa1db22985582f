/*
 * Progress snapshot for zip preparation: the current stage with completed and total bytes.
 */
namespace ProxySwitcher.Core;

public sealed record ZipPreparationProgress(
    ZipPreparationStage Stage,
    long CompletedBytes,
    long TotalBytes);
