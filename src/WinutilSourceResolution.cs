namespace WinOneShot;

/// <summary>Describes the active version selected by the refresh coordinator.</summary>
internal sealed record WinutilSourceResolution(
    string Version,
    bool CatalogsPrefetched);
