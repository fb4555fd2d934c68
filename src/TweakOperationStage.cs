namespace WinOneShot;

/// <summary>
/// The stages of a Tweaks operation. The coordinator, the script runner, the action executor and
/// the Tweaks view spell some stages differently; the spellings that mean the same stage share a
/// value, so that TweakOperationSnapshot.IsTerminal ends the operation whichever one is reported.
/// </summary>
internal enum TweakOperationStage
{
    Idle,
    Preparing,
    Running,
    Verifying,
    Completed,
    Complete = Completed,

    /// <summary>An action or script that finished well; the same end as Completed.</summary>
    Succeeded = Completed,

    CompleteWithoutUndo,

    /// <summary>A batch that ended while its disk cleanup goes on in the background.</summary>
    Backup = CompleteWithoutUndo,

    Canceled,
    Cancelled = Canceled,
    Failed
}
