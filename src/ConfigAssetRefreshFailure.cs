namespace WinOneShot;

/// <summary>Describes why one catalog or local configuration refresh failed.</summary>
internal sealed record ConfigAssetRefreshFailure(
    string FileName,
    string Message);
