namespace WinOneShot;

/// <summary>
/// The tweak log is an operation observer, not a transcript archive. Bound and
/// retain the visible buffer so command-heavy operations cannot grow it without
/// limit. Any partial first line at the retention boundary is discarded.
/// </summary>
internal static class UiLogText
{
    /// <summary>
    /// Upper bound on the visible log, in characters.
    /// </summary>
    internal const int DefaultMaximumLength = 131_072;

    public static string AppendBatch(
        string currentText,
        string batch,
        int maximumLength = DefaultMaximumLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumLength);

        // A batch longer than the limit replaces the whole log, keeping only its tail from a line
        // start.
        if (batch.Length > maximumLength)
        {
            return RetainTailAtLineBoundary(batch, maximumLength);
        }

        if (batch.Length == maximumLength)
        {
            return batch;
        }

        // The old text gets whatever room the batch leaves, e.g. limit 100 and batch 30 keeps up
        // to 70 of the old characters.
        var retainedLength = Math.Min(currentText.Length, maximumLength - batch.Length);
        return RetainTailAtLineBoundary(currentText, retainedLength) + batch;
    }

    private static string RetainTailAtLineBoundary(string text, int retainedLength)
    {
        var startIndex = text.Length - retainedLength;
        var candidate = text[startIndex..];

        // The cut is kept as is when it falls at the start of the text or just after a newline;
        // otherwise the partial first line is dropped.
        return startIndex <= 0 || text[startIndex - 1] == '\n'
            ? candidate
            : TrimLeadingPartialLine(candidate);
    }

    private static string TrimLeadingPartialLine(string text)
    {
        var firstLineBreak = text.IndexOf('\n', StringComparison.Ordinal);
        // Text with no newline is kept whole, as there is no line boundary to cut at.
        return firstLineBreak < 0 ? text : text[(firstLineBreak + 1)..];
    }
}
