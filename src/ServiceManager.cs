namespace WinOneShot;

/// <summary>
/// Service management operations using WMI and the service registry keys.
/// </summary>
internal static class ServiceManager
{
    #region Service Information

    /// <summary>
    /// Gets the current startup type of a Windows service using WMI.
    /// </summary>
    /// <param name="serviceName">Name of the service</param>
    /// <returns>Service startup type or empty string if not found</returns>
    public static string GetServiceStartupType(string serviceName)
    {
        try
        {
            // The name is resolved against installed services first so a differently cased or
            // missing name never reaches the WMI path string.
            string? resolvedServiceName = ResolveInstalledServiceName(serviceName);
            if (resolvedServiceName == null)
            {
                return string.Empty;
            }

            using System.Management.ManagementObject managementObject = new("Win32_Service.Name='" + resolvedServiceName + "'");
            // Without a timeout a stalled WMI provider could block the caller indefinitely.
            managementObject.Options.Timeout = TimeSpan.FromSeconds(30);
            System.Management.PropertyData? prop = managementObject.Properties["StartMode"];
            if (prop?.Value == null)
            {
                return string.Empty;
            }

            string startMode = prop.Value.ToString()!;
            if (string.IsNullOrWhiteSpace(startMode))
            {
                return string.Empty;
            }

            // WMI reports "Auto" rather than "Automatic", so the result is mapped onto the names
            // ChangeServiceStartupType accepts; unknown modes come back lowercased and will never
            // equal a valid type.
            return startMode.ToLowerInvariant() switch
            {
                "auto" => "Automatic",
                "manual" => "Manual",
                "disabled" => "Disabled",
                "boot" => "Boot",
                "system" => "System",
                _ => startMode.ToLowerInvariant()
            };
        }
        catch (Exception)
        {
            // If service doesn't exist or any WMI error, return an empty string
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the installed service's own spelling of the name, or null when none matches ignoring
    /// case.
    /// </summary>
    private static string? ResolveInstalledServiceName(string serviceName)
    {
        System.ServiceProcess.ServiceController[] installedServices = System.ServiceProcess.ServiceController.GetServices();
        try
        {
            return ServiceNameResolver.Resolve(
                serviceName,
                installedServices.Select(service => service.ServiceName));
        }
        finally
        {
            // Every controller from GetServices is disposed, including when Resolve throws.
            foreach (System.ServiceProcess.ServiceController service in installedServices)
            {
                service.Dispose();
            }
        }
    }

    #endregion

    #region Service Startup Type Management

    /// <summary>
    /// Checks if the service is currently configured with delayed auto-start.
    /// </summary>
    /// <param name="serviceName">Name of the service</param>
    /// <param name="log">Logging action</param>
    /// <returns>True if service is delayed auto-start, false otherwise</returns>
    private static bool IsCurrentlyDelayedStart(string serviceName, Action<string> log)
    {
        try
        {
            // WMI has no delayed-start flag in StartMode, so the registry value is read directly.
            string registryPath = $@"SYSTEM\CurrentControlSet\Services\{serviceName}";
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath);
            if (key == null)
            {
                return false;
            }

            object? val = key.GetValue("DelayedAutostart");
            // Only a value of exactly 1 counts as delayed; a missing value means plain automatic.
            return val != null && Convert.ToInt32(val) == 1;
        }
        catch (Exception ex)
        {
            log($"Warning: Could not check delayed start status: {ex.Message}");
            // A failed read is treated as not delayed, which at worst causes a redundant write.
            return false;
        }
    }

    /// <summary>
    /// Checks if the service is already in the desired state
    /// </summary>
    private static bool IsAlreadyInDesiredState(string serviceName, string startupType, Action<string> log)
    {
        string currentStartupType = GetServiceStartupType(serviceName);

        // Delayed start shows as "Automatic" in WMI, so it only matches when the registry flag is
        // also 1, and a plain Automatic target only matches when the flag is not set.
        bool isAlreadyInDesiredState =
            // Standard case: current type matches desired type exactly
            (startupType == currentStartupType && startupType != "AutomaticDelayedStart"
            && (startupType != "Automatic" || !IsCurrentlyDelayedStart(serviceName, log)))
            ||
            // Special case for AutomaticDelayedStart: check if it's Automatic AND has delayed start set
            (startupType == "AutomaticDelayedStart"
            && currentStartupType == "Automatic"
            && IsCurrentlyDelayedStart(serviceName, log));

        if (isAlreadyInDesiredState)
        {
            log($"Service '{serviceName}' is already in desired state '{startupType}'.");
        }

        return isAlreadyInDesiredState;
    }

    /// <summary>
    /// Sets or clears delayed auto-start configuration for a service
    /// </summary>
    private static bool SetDelayedAutoStart(string serviceName, bool delayed, Action<string> log)
    {
        try
        {
            // Opened writable, so this needs rights to change the service key.
            string registryPath = @"SYSTEM\CurrentControlSet\Services\" + serviceName;
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath, true);
            if (key == null)
            {
                log($"Unable to access registry key for service '{serviceName}'");
                return false;
            }

            // The flag only takes effect together with the Automatic start mode that
            // ChangeStartMode sets afterwards; ChangeStartMode itself leaves the flag as it is.
            key.SetValue("DelayedAutostart", delayed ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
            return true;
        }
        catch (Exception ex)
        {
            log($"Failed to set delayed auto-start registry key: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Prepares parameters for WMI ChangeStartMode method
    /// </summary>
    private static (System.Management.ManagementBaseObject inParameters, bool success)? PrepareStartupParameters(
        string startupType, string serviceName, System.Management.ManagementObject managementObject, Action<string> log)
    {
        // Get input parameters for the ChangeStartMode method
        System.Management.ManagementBaseObject inParameters = managementObject.GetMethodParameters("ChangeStartMode");

        string targetStartMode = startupType;
        bool isDelayedTarget = startupType == "AutomaticDelayedStart";
        bool registryNeedsUpdate = false;

        // Handle delayed auto-start special case
        if (isDelayedTarget)
        {
            // ChangeStartMode has no delayed option; the service is set to Automatic and the delay
            // is stored in the registry.
            targetStartMode = "Automatic";
            bool currentlyDelayed = IsCurrentlyDelayedStart(serviceName, log);
            if (!currentlyDelayed)
            {
                registryNeedsUpdate = true;
            }
        }
        else if (startupType == "Automatic" && IsCurrentlyDelayedStart(serviceName, log))
        {
            // Plain Automatic clears a delay left from an earlier delayed start.
            registryNeedsUpdate = true;
        }

        inParameters["StartMode"] = targetStartMode;

        // If we need to update the registry for delayed start, do it now
        bool success = true;
        // The registry is written before the WMI call, so a later WMI failure can leave the
        // delayed flag set.
        if (registryNeedsUpdate)
        {
            success = SetDelayedAutoStart(serviceName, isDelayedTarget, log);
        }

        return (inParameters, success);
    }

    /// <summary>
    /// Verifies if the service exists and has valid properties
    /// </summary>
    private static bool VerifyWmiConnection(
        System.Management.ManagementObject managementObject, string serviceName, Action<string> log)
    {
        try
        {
            // Get forces the binding so a missing service fails here rather than during
            // InvokeMethod.
            managementObject.Get();

            string? serviceProp = managementObject.Properties["Name"]?.Value as string;
            // Compared ignoring case because the resolved name may differ in case from WMI's
            // reported name.
            if (serviceProp == null || !serviceProp.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
            {
                log($"Service '{serviceName}' not found in WMI or has null properties.");
                return false;
            }

            return true;
        }
        catch (System.Management.ManagementException ex)
        {
            log($"Failed to connect to WMI for service '{serviceName}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Attempts to change the startup type with retries
    /// </summary>
    private static bool AttemptStartupChange(
        System.Management.ManagementObject managementObject,
        System.Management.ManagementBaseObject inParameters,
        string serviceName,
        string startupType,
        int attempt,
        Action<string> log)
    {
        // Invoke the WMI method to change startup type
        System.Management.ManagementBaseObject outParameters = managementObject.InvokeMethod("ChangeStartMode", inParameters, null);
        // ReturnValue 0 means WMI accepted the change; any other value is logged and retried.
        uint result = Convert.ToUInt32(outParameters["ReturnValue"]);

        if (result != 0)
        {
            log($"Attempt {attempt + 1}: Failed to change Service '{serviceName}' startup type. Return value: {result}");
            return false;
        }

        // Verify the change was successful
        string currentStartupType = GetServiceStartupType(serviceName);
        // A delayed target is accepted once the mode reads Automatic; the registry flag is not
        // rechecked here.
        bool verificationSuccess = startupType.Equals(currentStartupType, StringComparison.OrdinalIgnoreCase) ||
                            (startupType == "AutomaticDelayedStart" && currentStartupType == "Automatic");

        if (verificationSuccess)
        {
            log($"Successfully changed Service '{serviceName}' startup type to '{startupType}'.");
            return verificationSuccess;
        }

        log($"WMI method succeeded but verification failed. Current type: {currentStartupType}");
        return verificationSuccess;
    }

    /// <summary>
    /// Executes the startup type change with retries
    /// </summary>
    private static bool ExecuteStartupChange(
        System.Management.ManagementObject managementObject,
        System.Management.ManagementBaseObject inParameters,
        string serviceName,
        string startupType,
        Action<string> log)
    {
        // Three attempts with a 500 ms pause after a failed verification; exceptions on the last
        // attempt are rethrown to the caller's handler.
        const int maxRetries = 3;
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                if (AttemptStartupChange(managementObject, inParameters, serviceName, startupType, attempt, log))
                {
                    return true;
                }

                // Wait a bit before retrying
                Thread.Sleep(500);
            }
            catch (Exception ex) when (attempt < maxRetries - 1)
            {
                log($"Attempt {attempt + 1}: WMI error: {ex.Message}");
                continue;
            }
            catch (Exception ex)
            {
                log($"Attempt {attempt + 1}: WMI error: {ex.Message}");
                throw;
            }
        }

        return false;
    }
    /// <summary>
    /// Changes a Windows service startup type using native WMI ChangeStartMode method.
    /// </summary>
    /// <param name="serviceName">Name of the service</param>
    /// <param name="startupType">New startup type: Automatic, AutomaticDelayedStart, Manual, or Disabled</param>
    /// <returns>True if change was successful</returns>
    public static bool ChangeServiceStartupType(string serviceName, string startupType, Action<string> log)
    {
        try
        {
            // Matching is case-sensitive, so "manual" is rejected.
            string[] validTypes = ["Automatic", "AutomaticDelayedStart", "Manual", "Disabled"];
            if (string.IsNullOrWhiteSpace(serviceName) || string.IsNullOrWhiteSpace(startupType))
            {
                log("Service name or startup type cannot be empty.");
                return false;
            }

            if (!validTypes.Contains(startupType))
            {
                log($"Invalid startup type '{startupType}'. Must be one of: {string.Join(", ", validTypes)}");
                return false;
            }

            string? resolvedServiceName = ResolveInstalledServiceName(serviceName);
            if (resolvedServiceName == null)
            {
                // A missing service already cannot start, so asking to disable it counts as
                // success; any other target fails.
                bool alreadyAbsent = startupType.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
                log(alreadyAbsent
                    ? $"Service '{serviceName}' is not installed; the disabled state is already satisfied."
                    : $"Service '{serviceName}' is not installed and cannot be set to '{startupType}'.");
                return alreadyAbsent;
            }

            // From here on the installed spelling is used in the WMI path and registry paths.
            serviceName = resolvedServiceName;

            // Check if already in desired state
            if (IsAlreadyInDesiredState(serviceName, startupType, log))
            {
                return true;
            }

            using System.Management.ManagementObject managementObject = new("Win32_Service.Name='" + serviceName + "'");
            managementObject.Options.Timeout = TimeSpan.FromSeconds(30);
            if (!VerifyWmiConnection(managementObject, serviceName, log))
            {
                return false;
            }

            (System.Management.ManagementBaseObject inParameters, bool paramSuccess)? paramResult =
                PrepareStartupParameters(startupType, serviceName, managementObject, log);

            // PrepareStartupParameters never returns null here; the check also stops when the
            // registry write fails.
            if (paramResult == null || !paramResult.Value.paramSuccess)
            {
                return false;
            }

            return ExecuteStartupChange(managementObject, paramResult.Value.inParameters, serviceName, startupType, log);
        }
        catch (Exception ex)
        {
            log($"Error changing service startup type: {ex.Message}");
            return false;
        }
    }

    #endregion
}

internal static class ServiceNameResolver
{
    /// <summary>
    /// Returns the first installed name equal ignoring case, or null for blank input or no match.
    /// </summary>
    public static string? Resolve(string serviceName, IEnumerable<string> installedServiceNames)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            return null;
        }

        return installedServiceNames.FirstOrDefault(installedServiceName =>
            installedServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
    }
}
