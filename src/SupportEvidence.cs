/*
 * Immutable records carrying an environment summary and per-file log checkpoints (length,
 * fingerprint, line-boundary state), plus whether the checkpoint set is complete.
 */
namespace WinOneShot;

internal sealed record SupportEnvironmentSnapshot(
    string Windows,
    string Edition,
    string Architecture,
    string Processor,
    string Memory,
    string DotNetRuntime,
    string UiCulture);

internal sealed record SupportLogCheckpoint(
    long Length,
    string Fingerprint,
    bool EndsAtLineBoundary);

internal sealed record SupportLogCheckpointSnapshot(
    IReadOnlyDictionary<string, SupportLogCheckpoint> Checkpoints,
    bool IsComplete);
