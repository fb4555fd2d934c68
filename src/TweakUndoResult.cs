namespace WinOneShot;

/// <summary>
/// A requested Undo is not complete merely because the original script had an
/// optional Undo block. The operation must actually run and pass validation.
/// </summary>
internal static class TweakUndoResult
{
    /// <summary>
    /// Fails only when Undo was defined and either did not run or did not succeed; with no Undo
    /// definitions it never counts as failure.
    /// </summary>
    public static bool IsFailure(
        bool hasUndoDefinitions,
        bool performedUndoOperation,
        bool operationSucceeded)
        => hasUndoDefinitions && (!performedUndoOperation || !operationSucceeded);
}
