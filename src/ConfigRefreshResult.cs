namespace WinOneShot;

/// <summary>Describes the outcome of refreshing all local configuration assets.</summary>
internal sealed record ConfigRefreshResult(IReadOnlyList<ConfigAssetRefreshFailure> Failures)
{
    /// <summary>Gets whether all assets refreshed successfully.</summary>
    public bool IsSuccess => Failures.Count == 0;
}
