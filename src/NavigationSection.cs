namespace WinOneShot;

/// <summary>
/// These strings are used as sidebar section identifiers, so changing a value changes which section
/// matches.
/// </summary>
internal static class NavigationSection
{
    public const string Applications = "Applications";
    public const string Tweaks = "Tweaks";
    public const string Config = "Config";
    public const string Updates = "Updates";
    public const string Win11Creator = "Win11 Creator";
    public const string Help = "Help";
    public const string Support = "Support Request";
    public const string ChangeLog = "Change Log";
    public const string About = "About";

    /// <summary>
    /// Help destinations map to the Help section; every other section maps
    /// to itself.
    /// </summary>
    public static string GetRootSection(string section)
    {
        ArgumentNullException.ThrowIfNull(section);
        return IsHelpDestination(section) ? Help : section;
    }

    /// <summary>
    /// The Support Request, Change Log and About pages belong to Help.
    /// </summary>
    public static bool IsHelpDestination(string section) =>
        section is Support or ChangeLog or About;
}
