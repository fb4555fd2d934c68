using System.Diagnostics;
using System.Text.RegularExpressions;
using WinOneShot.Localization;

namespace WinOneShot;

/// <summary>
/// The feature catalog's "Legacy Windows Panels" buttons only name a panel to open ("ncpa.cpl",
/// "compmgmt.msc", "control", or a Start-Process line with a shell: path); they open it directly
/// through the shell instead of starting PowerShell.
/// </summary>
internal static partial class LegacyPanelLauncher
{
    public static bool IsLegacyPanel(FeatureDefinition feature) =>
        string.Equals(feature.Type, "Button", StringComparison.OrdinalIgnoreCase)
        && GetPanelTarget(feature) is not null;

    /// <summary>
    /// Opens the panel without waiting for it.
    /// </summary>
    public static void Launch(FeatureDefinition feature, Action<string> log)
    {
        string? target = GetPanelTarget(feature);
        if (target is null)
        {
            log(LocalizationService.Get("Config.Log.PanelFailed", feature.DisplayContent, LocalizationService.Get("Config.Log.PanelUnknown")));
            return;
        }

        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            log(LocalizationService.Get("Config.Log.PanelOpened", feature.DisplayContent, target));
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            log(LocalizationService.Get("Config.Log.PanelFailed", feature.DisplayContent, exception.Message));
        }
    }

    /// <summary>
    /// The one thing the entry's single script line opens, or null when the script does more than
    /// name a panel.
    /// </summary>
    private static string? GetPanelTarget(FeatureDefinition feature)
    {
        string[] lines = (feature.InvokeScript ?? [])
            .SelectMany(script => script.Split('\n'))
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToArray();
        if (lines.Length != 1)
        {
            return null;
        }

        Match match = PanelCommandRegex().Match(lines[0]);
        if (!match.Success)
        {
            return null;
        }

        string target = match.Groups["target"].Value;
        return target.Equals("control", StringComparison.OrdinalIgnoreCase)
            || target.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
            || PanelFileRegex().IsMatch(target)
            ? target
            : null;
    }

    [GeneratedRegex(@"^(?:Start-Process\s+(?<quote>['""])(?<target>[^'""]+)\k<quote>|(?<target>[^\s'""]+))$", RegexOptions.IgnoreCase)]
    private static partial Regex PanelCommandRegex();

    [GeneratedRegex(@"^[\w.-]+\.(?:cpl|msc|exe)$", RegexOptions.IgnoreCase)]
    private static partial Regex PanelFileRegex();
}
