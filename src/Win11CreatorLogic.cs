/*
 * Pure helpers for building Windows 11 installation media. They map edition display names to
 * EditionID values, pick a default edition, parse DISM edition listings, produce ei.cfg text,
 * recognise the program's own temporary work directories and judge Robocopy exit codes. The
 * records carry an ISO check result with its editions and the work and contents directories of
 * prepared media.
 */
namespace WinOneShot;

internal sealed record WindowsImageEdition(int ImageIndex, string ImageName, string Architecture)
{
    public override string ToString() => $"{ImageIndex}: {ImageName}";
}

internal sealed record IsoVerificationResult(
    string IsoPath,
    string DriveRoot,
    string ImagePath,
    string ImageFileName,
    IReadOnlyList<WindowsImageEdition> Editions);

internal sealed record PreparedWindowsMedia(
    string WorkDirectory,
    string ContentsDirectory);

internal static class Win11CreatorLogic
{
    /// <summary>
    /// IsManagedWorkDirectory accepts only directories whose own name starts with this prefix.
    /// </summary>
    internal const string WorkDirectoryPrefix = "WinOneShot_Win11ISO_";

    internal static string GetEditionId(string editionName)
    {
        // The "Windows 11 " text is removed case-insensitively, but the remainder must then match
        // exactly. "Windows 11 Pro" gives "Professional", while "windows 11 pro" leaves "pro" and
        // gives an empty string.
        var canonical = editionName
            .Replace("Windows 11 ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();

        return canonical switch
        {
            "Home Single Language" => "CoreSingleLanguage",
            "Home N" => "CoreN",
            "Home" => "Core",
            "Pro for Workstations N" => "ProfessionalWorkstationN",
            "Pro for Workstations" => "ProfessionalWorkstation",
            "Pro Education N" => "ProfessionalEducationN",
            "Pro Education" => "ProfessionalEducation",
            "Pro N" => "ProfessionalN",
            "Pro" => "Professional",
            "Education N" => "EducationN",
            "Education" => "Education",
            "Enterprise LTSC N" => "EnterpriseSN",
            "Enterprise LTSC" => "EnterpriseS",
            "Enterprise N" => "EnterpriseN",
            "Enterprise" => "Enterprise",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Returns a position in the list, not an ImageIndex: the first "Windows 11 Pro" entry,
    /// otherwise 0, or -1 when the list is empty.
    /// </summary>
    internal static int GetDefaultEditionIndex(IReadOnlyList<WindowsImageEdition> editions)
    {
        for (var index = 0; index < editions.Count; index++)
        {
            if (string.Equals(editions[index].ImageName, "Windows 11 Pro", StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return editions.Count > 0 ? 0 : -1;
    }

    internal static bool IsManagedWorkDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Both paths are made absolute and lose trailing separators, so the separator appended
        // below matches only entries strictly inside the temp folder, not the folder itself or a
        // sibling such as "Temp2".
        var tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var fullPath = Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(fullPath);

        // The path may be any descendant of the temp folder whose last segment has the prefix; the
        // location test ignores case, but the prefix test does not.
        return fullPath.StartsWith(tempRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && name.StartsWith(WorkDirectoryPrefix, StringComparison.Ordinal);
    }

    internal static bool IsSuccessfulRobocopyExitCode(int exitCode)
    {
        // Codes 0 through 7 count as success, while 8 and above or negative codes count as
        // failure.
        return exitCode is >= 0 and <= 7;
    }

    /// <summary>
    /// Reads the editions from "dism /English /Get-WimInfo" output: each "Index : n" line starts
    /// one, followed by its "Name : ...".
    /// </summary>
    internal static IReadOnlyList<WindowsImageEdition> ParseDismEditions(string output)
    {
        var editions = new List<WindowsImageEdition>();
        // Splitting on '\n' leaves '\r' at the end of CRLF lines, and Trim below removes it.
        foreach (var line in output.Split('\n'))
        {
            // Lines without " : ", such as headers and blank lines, are skipped; the value starts
            // three characters after the separator.
            var separator = line.IndexOf(" : ", StringComparison.Ordinal);
            if (separator < 0)
            {
                continue;
            }

            var key = line[..separator].Trim();
            var value = line[(separator + 3)..].Trim();
            // "Index : 6" followed by "Name : Windows 11 Pro" yields (6, "Windows 11 Pro", "");
            // Architecture is never filled in here.
            if (key == "Index" && int.TryParse(value, out var index))
            {
                editions.Add(new WindowsImageEdition(index, string.Empty, string.Empty));
            }
            else if (editions.Count > 0 && key == "Name")
            {
                editions[^1] = editions[^1] with { ImageName = value };
            }
        }

        return editions;
    }

    /// <summary>
    /// The sources\ei.cfg that makes setup install the given EditionID without asking; Enterprise
    /// and Education are volume-licensed editions, the others retail.
    /// </summary>
    internal static string BuildEditionConfiguration(string editionId)
    {
        // The prefix test is ordinal and case-sensitive: "EnterpriseS" gives Volume with VL 1, and
        // "Professional" gives Retail with VL 0.
        var isVolume = editionId.StartsWith("Enterprise", StringComparison.Ordinal)
            || editionId.StartsWith("Education", StringComparison.Ordinal);
        // Each line ends in CRLF, including the last.
        return $"[EditionID]\r\n{editionId}\r\n[Channel]\r\n{(isVolume ? "Volume" : "Retail")}\r\n[VL]\r\n{(isVolume ? 1 : 0)}\r\n";
    }
}
