using System.Runtime.Versioning;
using Windows.Management.Deployment;

namespace WinOneShot;

/// <summary>
/// Store apps (appx packages) on this PC: lists every user's installed packages and removes them
/// through AppxPackageRemoval over Windows' package manager.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
internal static class MSStore
{
    private static volatile bool debugEnabled;

    /// <summary>
    /// With debug mode on, each removal attempt is logged before it is made.
    /// </summary>
    public static void SetDebugMode(bool enabled) => debugEnabled = enabled;

    public static Task<IReadOnlyList<InstalledAppxPackage>> GetInstalledPackagesAsync() =>
        Task.Run<IReadOnlyList<InstalledAppxPackage>>(() => new WindowsAppxPackageDeployment()
            .FindPackages()
            .Select(package => new InstalledAppxPackage(package.Name, package.FullName))
            .ToArray());

    public static Task<bool> RemoveAppAsync(string packageName, Action<string> log) =>
        new AppxPackageRemoval(new WindowsAppxPackageDeployment(), debugEnabled).RemoveAsync(packageName, log);
}

/// <summary>
/// IAppxPackageDeployment over Windows.Management.Deployment.PackageManager (not WinOneShot's
/// PackageManager, the WinGet and Chocolatey choice). Listing every user's packages and removing
/// them for all users needs administrator rights, which the program runs with.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
internal sealed class WindowsAppxPackageDeployment : IAppxPackageDeployment
{
    private readonly Windows.Management.Deployment.PackageManager packageManager = new();

    public IEnumerable<AppxPackageIdentity> FindPackages() =>
        packageManager.FindPackages()
            .Select(package => new AppxPackageIdentity(package.Id.Name, package.Id.FullName, package.Id.FamilyName));

    public Task<AppxDeploymentAttempt> RemoveForAllUsersAsync(string packageFullName) =>
        DeployAsync(() => packageManager.RemovePackageAsync(packageFullName, RemovalOptions.RemoveForAllUsers));

    public Task<AppxDeploymentAttempt> RemoveForCurrentUserAsync(string packageFullName) =>
        DeployAsync(() => packageManager.RemovePackageAsync(packageFullName));

    public Task<AppxDeploymentAttempt> DeprovisionForAllUsersAsync(string packageFamilyName) =>
        DeployAsync(() => packageManager.DeprovisionPackageForAllUsersAsync(packageFamilyName));

    /// <summary>
    /// A refused deployment either throws or reports its error in the result; both become a
    /// failed attempt with Windows' message.
    /// </summary>
    private static async Task<AppxDeploymentAttempt> DeployAsync(
        Func<Windows.Foundation.IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress>> start)
    {
        try
        {
            DeploymentResult result = await start();
            return result.ExtendedErrorCode is null || result.ExtendedErrorCode.HResult == 0
                ? AppxDeploymentAttempt.Success()
                : AppxDeploymentAttempt.Failure(string.IsNullOrWhiteSpace(result.ErrorText) ? result.ExtendedErrorCode.Message : result.ErrorText);
        }
        catch (Exception exception)
        {
            return AppxDeploymentAttempt.Failure(exception.Message);
        }
    }
}
