/*
 * Matches a catalog of appx package patterns against installed packages, both to choose which
 * catalog entries the debloat list offers and to build the rows of the restore window. The same
 * matching also drives removal through an IAppxPackageDeployment. A pattern uses '*' as a
 * wildcard, and a pattern without one matches any name that contains it. Removal gathers the
 * distinct matching packages and tries three deployment calls on each. It then queries again and
 * succeeds only when nothing matching remains. Errors are logged and returned as false rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WinOneShot;

internal sealed record InstalledAppxPackage(
    string Name,
    string FullName
);

internal sealed record InstalledAppxDefinition(
    string Key,
    AppxDefinition Definition,
    int InstalledPackageCount
);

internal static class AppxDebloatCatalog
{
    public static bool ShouldSelectAfterRefresh(
        string? key,
        IReadOnlySet<string> previouslySelectedKeys)
    {
        // A row that was selected before a refresh stays selected when its key comes back; any
        // other key comes back unselected.
        return previouslySelectedKeys.Contains(key!);
    }

    /// <summary>
    /// Each kept entry carries how many installed packages its pattern matches; for example, a
    /// pattern Microsoft.Xbox* over three installed Xbox packages gives a count of 3.
    /// </summary>
    public static IReadOnlyList<InstalledAppxDefinition> FindInstalled(
        AppxRoot catalog,
        IEnumerable<InstalledAppxPackage> installedPackages)
    {
        // Copied to an array once because every catalog entry scans the whole package list again.
        var packages = installedPackages.ToArray();

        // Only entries matching at least one installed package are kept.
        return [.. GetEntriesWithPattern(catalog)
            .Select(entry => new InstalledAppxDefinition(
                entry.Key,
                entry.Value,
                packages.Count(package => MatchesPackageName(package.Name, entry.Value.PackageId!))
            ))
            .Where(entry => entry.InstalledPackageCount > 0)];
    }

    /// <summary>
    /// Entries without a pattern are dropped, and the rest sorted by category then content,
    /// ignoring case; the debloat list and the restore window show them in this order.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, AppxDefinition>> GetEntriesWithPattern(AppxRoot catalog) =>
        catalog
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Value.PackageId))
            .OrderBy(entry => entry.Value.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Value.Content, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A blank name or a blank pattern never matches; every comparison below ignores case.
    /// </summary>
    public static bool MatchesPackageName(string packageName, string packagePattern)
    {
        if (string.IsNullOrWhiteSpace(packageName) || string.IsNullOrWhiteSpace(packagePattern))
        {
            return false;
        }

        // Without '*' the pattern is a plain substring test, so 'xbox' matches
        // 'Microsoft.XboxApp'.
        if (!packagePattern.Contains('*'))
        {
            return packageName.Contains(packagePattern, StringComparison.OrdinalIgnoreCase);
        }

        // Splitting 'Microsoft.*Xbox*' gives ['Microsoft.', 'Xbox']; a pattern made only of stars
        // gives no parts and matches any non-blank name.
        var parts = packagePattern.Split('*', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is 0)
        {
            return true;
        }

        // Each part must occur after the end of the one before it. For
        // 'Microsoft.XboxGamingOverlay', the part 'Microsoft.' ends at 10 and 'Xbox' is found at
        // 10.
        var searchIndex = 0;
        foreach (var part in parts)
        {
            var matchIndex = packageName.IndexOf(part, searchIndex, StringComparison.OrdinalIgnoreCase);
            if (matchIndex < 0) return false;
            searchIndex = matchIndex + part.Length;
        }

        // The in-order scan would accept the first part anywhere, so a pattern that does not start
        // with '*' must also match at the start of the name.
        if (!packagePattern.StartsWith('*') && !packageName.StartsWith(
            parts[0],
            StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Likewise, a pattern without a trailing '*' must match the end of the name, so
        // 'Microsoft.*App' rejects 'Microsoft.XboxAppHost'.
        return packagePattern.EndsWith('*') || packageName.EndsWith(
            parts[^1],
            StringComparison.OrdinalIgnoreCase);
    }
}

internal sealed record AppxPackageIdentity(
    string Name,
    string FullName,
    string FamilyName
);

/// <summary>
/// Result of one deployment call; Error may be null or blank on failure, and LogAttemptFailure then
/// logs a placeholder.
/// </summary>
internal sealed record AppxDeploymentAttempt(
    bool Succeeded,
    string? Error
)
{
    public static AppxDeploymentAttempt Success() => new(true, null);

    public static AppxDeploymentAttempt Failure(string? error) => new(false, error);
}

/// <summary>
/// debugEnabled only adds '[Debug]' lines before each attempt; it does not change which calls run.
/// </summary>
internal sealed class AppxPackageRemoval(
    IAppxPackageDeployment deployment,
    bool debugEnabled)
{
    /// <summary>
    /// The pattern argument goes through MatchesPackageName, so it can contain wildcards. The
    /// result is true only when a fresh query after all attempts finds no match; the per-attempt
    /// results are logged but do not decide the result.
    /// </summary>
    public async Task<bool> RemoveAsync(
        string packageName,
        Action<string> log)
    {
        try
        {
            log("Searching for package: " + packageName);

            // Deduplicated by full name, ignoring case, because FindPackages covers every user's
            // packages; a package listed more than once is removed only once.
            var packages = FindMatches(packageName)
                .DistinctBy(package => package.FullName, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (packages.Length == 0)
            {
                log("[Error] No installed packages found matching: " + packageName);
                return false;
            }

            log($"Found {packages.Length} package(s) to remove");

            foreach (var package in packages)
            {
                await TryRemovePackageAsync(package, log);
            }

            // Re-queried instead of trusting the reported successes, so a package that reported
            // success but is still registered makes the call return false.
            var remaining = FindMatches(packageName);
            if (remaining.Count > 0)
            {
                var remainingNames = string.Join(
                    ", ",
                    remaining.Select(package => package.FullName)
                        .Distinct(StringComparer.OrdinalIgnoreCase));
                log(
                    "[Error] Removal verification failed for " + packageName +
                    $"; {remaining.Count} installed registration(s) remain: " +
                    remainingNames);
                return false;
            }

            log($"Package removal verified. Removed {packages.Length} package(s)");
            return true;
        }
        catch (Exception ex)
        {
            // Reached on any exception from a query or a deployment call; later packages in the
            // list are not attempted.
            log("[Error] Failed to remove package: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Asks the deployment afresh on each call, so verification sees the state after the removals.
    /// </summary>
    private IReadOnlyList<AppxPackageIdentity> FindMatches(string packageName)
    {
        return [.. deployment.FindPackages()
            .Where(package => AppxDebloatCatalog.MatchesPackageName(
                package.Name,
                packageName))];
    }

    /// <summary>
    /// Tries three calls in order and stops at the first reported success: all-users removal by
    /// full name, then current-user removal, then deprovisioning by family name. When all three
    /// fail, the failure is only logged.
    /// </summary>
    private async Task TryRemovePackageAsync(AppxPackageIdentity package, Action<string> log)
    {
        DebugLog(log, "Attempting removal for all users: " + package.FullName);
        var result = await deployment.RemoveForAllUsersAsync(package.FullName);
        if (result.Succeeded)
        {
            log("  Removal reported success: " + package.Name);
            return;
        }

        LogAttemptFailure(log, "All-users removal", package.Name, result.Error);

        DebugLog(log, "Attempting removal for current user: " + package.FullName);
        result = await deployment.RemoveForCurrentUserAsync(package.FullName);
        if (result.Succeeded)
        {
            log("  Current-user removal reported success: " + package.Name);
            return;
        }

        LogAttemptFailure(log, "Current-user removal", package.Name, result.Error);

        DebugLog(log, "Attempting to deprovision package: " + package.FamilyName);
        result = await deployment.DeprovisionForAllUsersAsync(package.FamilyName);
        if (result.Succeeded)
        {
            log("  Deprovisioning reported success: " + package.Name);
            return;
        }

        LogAttemptFailure(log, "Deprovisioning", package.Name, result.Error);
    }

    private static void LogAttemptFailure(
        Action<string> log,
        string operation,
        string packageName,
        string? error)
    {
        // A null or blank error becomes a fixed placeholder so that the log line always names a
        // cause.
        var detail = string.IsNullOrWhiteSpace(error)
            ? "Unknown deployment error"
            : error;
        log($"  [Error] {operation} failed for {packageName}: {detail}");
    }

    private void DebugLog(Action<string> log, string message)
    {
        if (debugEnabled)
        {
            log("[Debug] " + message);
        }
    }
}

/// <summary>
/// The package deployment calls AppxPackageRemoval needs, so that its rules run against any
/// deployment; MSStore hands it the Windows one.
/// </summary>
internal interface IAppxPackageDeployment
{
    /// <summary>Every user's installed packages.</summary>
    IEnumerable<AppxPackageIdentity> FindPackages();

    Task<AppxDeploymentAttempt> RemoveForAllUsersAsync(string packageFullName);

    Task<AppxDeploymentAttempt> RemoveForCurrentUserAsync(string packageFullName);

    /// <summary>Keeps the package from being installed for new users.</summary>
    Task<AppxDeploymentAttempt> DeprovisionForAllUsersAsync(string packageFamilyName);
}

internal enum AppxRestoreState
{
    Installed,
    Missing,
    Unavailable
}

/// <summary>
/// One appx catalog entry as the restore window shows it; StoreId is empty when the app cannot be
/// reinstalled from the Store.
/// </summary>
internal sealed record AppxRestorePackage(
    string DisplayName,
    string Category,
    string PackageId,
    string Description,
    string StoreId,
    AppxRestoreState State,
    string? UnavailableReason = null);

internal sealed record AppxRestoreResult(bool Succeeded, string? Error = null);

internal static class AppxRestoreCatalog
{
    /// <summary>
    /// One row per catalog entry with a package pattern, in the debloat list's order: Installed
    /// when an installed package matches the pattern, else Missing when the Store can reinstall it,
    /// else Unavailable.
    /// </summary>
    public static IReadOnlyList<AppxRestorePackage> CreatePackages(
        AppxRoot catalog,
        IEnumerable<InstalledAppxPackage> installedPackages)
    {
        var packages = installedPackages.ToArray();
        return [.. AppxDebloatCatalog.GetEntriesWithPattern(catalog)
            .Select(entry =>
            {
                var definition = entry.Value;
                // Trimmed so that a whitespace-only Store id counts as none and leads to
                // Unavailable.
                var storeId = definition.StoreId.Trim();
                // Installed takes priority, so an installed app with no Store id is Installed and
                // gets no unavailable reason.
                var state = packages.Any(package => AppxDebloatCatalog.MatchesPackageName(package.Name, definition.PackageId))
                    ? AppxRestoreState.Installed
                    : storeId.Length > 0 ? AppxRestoreState.Missing : AppxRestoreState.Unavailable;
                // The display name falls back to the package pattern when the display content is
                // blank.
                return new AppxRestorePackage(
                    string.IsNullOrWhiteSpace(definition.DisplayContent) ? definition.PackageId : definition.DisplayContent,
                    definition.DisplayCategory,
                    definition.PackageId,
                    definition.DisplayDescription,
                    storeId,
                    state,
                    state == AppxRestoreState.Unavailable ? WinOneShot.Localization.LocalizationService.Get("AppxRestore.NoStoreId") : null);
            })];
    }
}
