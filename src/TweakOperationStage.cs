namespace WinOneShot;

/// <summary>
/// The stages of a Tweaks operation, as reported by the script runner, the action executor and
/// the Tweaks view; TweakOperationSnapshot.IsTerminal decides which of them end the operation.
/// </summary>
internal enum TweakOperationStage
{
    Idle,
    Preparing,
    Running,
    Verifying,
    Completed,

    /// <summary>A batch that ended while its disk cleanup goes on in the background.</summary>
    CompletedWithBackgroundCleanup,

    Canceled,
    Failed
}
