/*
 * Applies a DNS provider choice to every network adapter whose status is Up by building a
 * PowerShell script and handing it to InvokeScriptManager. ApplyAsync resolves the name: Default
 * changes nothing, DHCP resets adapters to automatic DNS, and any other name is looked up in the
 * provider catalog. DnsChangeScript validates the provider's addresses and DoH template, embeds
 * them as escaped single-quoted literals, and wraps the script in a machine-wide mutex. Inside the
 * script, each adapter's DNS servers and DoH registry settings are snapshotted before any change,
 * and a failure before commit restores them, keeping .reg backups on disk when restoring itself
 * fails.
 */
using System.Net;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace WinOneShot;

internal static class DnsManager
{
    /// <summary>
    /// Passed with every script run from ApplyAsync as the last argument of
    /// InvokeScriptCancelableAsync.
    /// </summary>
    internal static readonly TimeSpan TransactionRollbackTimeout =
        TimeSpan.FromMinutes(5);

    [SupportedOSPlatform("windows")]
    public static async Task<bool> ApplyAsync(
        string providerName,
        DnsRoot providers,
        Action<string> log,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before anything is logged or built.
        cancellationToken.ThrowIfCancellationRequested();
        // Default returns true, so the caller treats "no change requested" as success.
        if (string.Equals(providerName, "Default", StringComparison.OrdinalIgnoreCase))
        {
            log("DNS provider is Default; no DNS changes were requested.");
            return true;
        }

        DnsProviderDefinition? provider = null;
        // DHCP skips the catalog lookup and leaves provider null, which Build accepts only for
        // that name; a name missing from the catalog fails without building a script.
        if (!string.Equals(providerName, "DHCP", StringComparison.OrdinalIgnoreCase)
            && !providers.TryGetValue(providerName, out provider))
        {
            log($"[Error] DNS provider '{providerName}' is not available in dns.json.");
            return false;
        }

        try
        {
            // Build throws ArgumentException for a bad address or DoH template, which the catch
            // below turns into a logged false result instead of an exception.
            var script = DnsChangeScript.Build(providerName, provider);
            log($"Applying DNS provider: {providerName}");
            // The script is one transaction that rolls itself back, so a partial failure is a
            // failure.
            return await InvokeScriptManager.InvokeScriptCancelableAsync(
                script,
                log,
                allowPartialFailure: false,
                cancellationToken,
                TransactionRollbackTimeout);
        }
        catch (ArgumentException exception)
        {
            // Only validation errors are caught here; exceptions from running the script,
            // including cancellation, reach the caller.
            log($"[Error] DNS provider '{providerName}' is invalid: {exception.Message}");
            return false;
        }
    }
}

/// <summary>
/// Builds the complete PowerShell text for one DNS change: the shared helper functions, the change
/// itself with its own rollback, and the mutex wrapper around both.
/// </summary>
internal static class DnsChangeScript
{
    /// <summary>
    /// The Global prefix makes the named mutex visible across sessions, so two scripts started from
    /// different sessions still take turns.
    /// </summary>
    internal const string TransactionMutexName = @"Global\WinOneShot-DnsChange";

    /// <summary>
    /// Helper functions placed at the top of both scripts. The snapshot function records, per
    /// adapter, whether DNS came from DHCP (no static NameServer value in the Tcpip or Tcpip6 key),
    /// the current server lists, and whether a DohInterfaceSettings key exists, exporting that key
    /// with reg.exe to a uniquely named .reg file; if snapshotting stops early, its finally deletes
    /// the exports already made. The restore function resets or reapplies each address family and
    /// replaces the DoH key from its export, collecting errors per step instead of stopping, so one
    /// failed step still lets the others run.
    /// </summary>
    private const string AdapterTransactionHelpers =
        """
        function Get-WinOneShotAdapterSnapshots {
            param(
                [object[]] $Adapters,
                [string] $InterfaceParameters,
                [string] $BackupRoot
            )

            $snapshots = @()
            $createdBackupPaths = [Collections.Generic.List[string]]::new()
            $snapshotCreationCompleted = $false
            try {
            foreach ($adapter in $Adapters) {
                $interfaceGuid = ([guid]$adapter.InterfaceGuid).ToString('B')
                $settingsPath = "$InterfaceParameters\$interfaceGuid\DohInterfaceSettings"
                $settingsNativePath = "HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\Dnscache\InterfaceSpecificParameters\$interfaceGuid\DohInterfaceSettings"
                $backupPath = Join-Path $BackupRoot ("WinOneShot-Doh-" + [guid]::NewGuid().ToString('N') + '.reg')
                $hadDohSettings = Test-Path $settingsPath
                if ($hadDohSettings) {
                    $createdBackupPaths.Add($backupPath)
                    & reg.exe export $settingsNativePath $backupPath /y | Out-Null
                    if ($LASTEXITCODE -ne 0) {
                        throw "reg.exe failed to back up DoH settings for interface $($adapter.ifIndex) (exit code $LASTEXITCODE)."
                    }
                }

                $tcpipPath = "HKLM:\System\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\$interfaceGuid"
                $tcpip6Path = "HKLM:\System\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\$interfaceGuid"
                $staticNameServer4 = Get-ItemPropertyValue -Path $tcpipPath -Name 'NameServer' -ErrorAction SilentlyContinue
                $staticNameServer6 = Get-ItemPropertyValue -Path $tcpip6Path -Name 'NameServer' -ErrorAction SilentlyContinue
                $ipv4Configuration = Get-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4
                $ipv6Configuration = Get-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv6
                $ipv4Addresses = @($ipv4Configuration.ServerAddresses | Where-Object { -not [string]::IsNullOrWhiteSpace($_) })
                $ipv6Addresses = @($ipv6Configuration.ServerAddresses | Where-Object { -not [string]::IsNullOrWhiteSpace($_) })
                $snapshots += [pscustomobject]@{
                    InterfaceIndex = $adapter.ifIndex
                    InterfaceGuid = $interfaceGuid
                    Ipv4Configuration = $ipv4Configuration
                    Ipv6Configuration = $ipv6Configuration
                    UsesDhcpDnsIpv4 = [string]::IsNullOrWhiteSpace([string]$staticNameServer4)
                    UsesDhcpDnsIpv6 = [string]::IsNullOrWhiteSpace([string]$staticNameServer6)
                    Ipv4Addresses = [string[]]$ipv4Addresses
                    Ipv6Addresses = [string[]]$ipv6Addresses
                    DohSettingsPath = $settingsPath
                    DohBackupPath = $backupPath
                    HadDohSettings = $hadDohSettings
                }
            }

            $snapshotCreationCompleted = $true
            return $snapshots
            }
            finally {
                if (-not $snapshotCreationCompleted) {
                    foreach ($createdBackupPath in $createdBackupPaths) {
                        Remove-Item -LiteralPath $createdBackupPath -Force -ErrorAction SilentlyContinue
                    }
                }
            }
        }

        function Restore-WinOneShotAdapterState {
            param([object[]] $Snapshots)

            $rollbackErrors = [Collections.Generic.List[string]]::new()
            foreach ($snapshot in $Snapshots) {
                try {
                    if ($snapshot.UsesDhcpDnsIpv4) {
                        $snapshot.Ipv4Configuration | Set-DnsClientServerAddress -ResetServerAddresses
                    }
                    elseif ($snapshot.Ipv4Addresses.Count -gt 0) {
                        $snapshot.Ipv4Configuration | Set-DnsClientServerAddress -ServerAddresses $snapshot.Ipv4Addresses
                    }
                    else {
                        throw 'The original static IPv4 DNS server list was empty.'
                    }
                }
                catch {
                    $rollbackErrors.Add("Interface $($snapshot.InterfaceIndex) IPv4 DNS addresses: $($_.Exception.Message)")
                }

                try {
                    if ($snapshot.UsesDhcpDnsIpv6) {
                        $snapshot.Ipv6Configuration | Set-DnsClientServerAddress -ResetServerAddresses
                    }
                    elseif ($snapshot.Ipv6Addresses.Count -gt 0) {
                        $snapshot.Ipv6Configuration | Set-DnsClientServerAddress -ServerAddresses $snapshot.Ipv6Addresses
                    }
                    else {
                        throw 'The original static IPv6 DNS server list was empty.'
                    }
                }
                catch {
                    $rollbackErrors.Add("Interface $($snapshot.InterfaceIndex) IPv6 DNS addresses: $($_.Exception.Message)")
                }

                try {
                    if (Test-Path $snapshot.DohSettingsPath) {
                        Remove-Item -Path $snapshot.DohSettingsPath -Recurse -Force
                    }
                    if ($snapshot.HadDohSettings) {
                        & reg.exe import $snapshot.DohBackupPath | Out-Null
                        if ($LASTEXITCODE -ne 0) {
                            throw "reg.exe import failed with exit code $LASTEXITCODE."
                        }
                    }
                }
                catch {
                    $rollbackErrors.Add("Interface $($snapshot.InterfaceIndex) DoH settings: $($_.Exception.Message)")
                }
            }

            return $rollbackErrors
        }

        function Remove-WinOneShotAdapterBackups {
            param([object[]] $Snapshots)

            foreach ($snapshot in $Snapshots) {
                if (Test-Path $snapshot.DohBackupPath) {
                    Remove-Item -Path $snapshot.DohBackupPath -Force -ErrorAction SilentlyContinue
                }
            }
        }
        """;

    /// <summary>
    /// DHCP needs no provider and is checked first; every other name needs a definition whose four
    /// addresses parse as IP addresses.
    /// </summary>
    public static string Build(string providerName, DnsProviderDefinition? provider)
    {
        if (string.Equals(providerName, "DHCP", StringComparison.OrdinalIgnoreCase))
        {
            return BuildDhcpScript();
        }

        if (provider is null)
        {
            throw new ArgumentException("A provider definition is required.", nameof(provider));
        }

        // IPv4 and IPv6 fields are checked only for being some IP address, so an IPv6 value in an
        // IPv4 field still passes.
        ValidateAddress(provider.Primary, nameof(provider.Primary));
        ValidateAddress(provider.Secondary, nameof(provider.Secondary));
        ValidateAddress(provider.Primary6, nameof(provider.Primary6));
        ValidateAddress(provider.Secondary6, nameof(provider.Secondary6));
        // A blank template is allowed and later disables the DoH steps in the script.
        ValidateDohTemplate(provider.DohTemplate);

        // Snapshots are taken before the try block, so a snapshot failure ends the script with
        // nothing changed. Inside the try, global DoH registrations for all four servers are saved
        // and then set or added with UDP fallback off, each Up adapter gets both server lists, and
        // per-interface DohFlags entries go under a Doh or Doh6 leaf chosen by whether the address
        // contains a colon. Only after the cache clear does the script count as committed;
        // otherwise the finally restores adapters, then restores or removes global DoH
        // registrations. Backups are deleted only when no rollback error occurred, and the
        // original error is rethrown afterwards.
        var script =
            $$"""
            {{AdapterTransactionHelpers}}

            $ErrorActionPreference = 'Stop'
            $adapters = @(Get-NetAdapter | Where-Object { $_.Status -eq 'Up' })
            if ($adapters.Count -eq 0) {
                throw 'No active network adapters were found.'
            }

            $ipv4 = @('{{Escape(provider.Primary)}}', '{{Escape(provider.Secondary)}}')
            $ipv6 = @('{{Escape(provider.Primary6)}}', '{{Escape(provider.Secondary6)}}')
            $dohTemplate = '{{Escape(provider.DohTemplate)}}'
            $dohSupported = [bool](Get-Command Add-DnsClientDohServerAddress -ErrorAction SilentlyContinue)
            $interfaceParameters = 'HKLM:\System\CurrentControlSet\Services\Dnscache\InterfaceSpecificParameters'
            $backupRoot = Join-Path (Join-Path $env:ProgramFiles 'WinOneShot') 'State\DnsBackups'
            New-Item -Path $backupRoot -ItemType Directory -Force | Out-Null
            $adapterSnapshots = @(Get-WinOneShotAdapterSnapshots -Adapters $adapters -InterfaceParameters $interfaceParameters -BackupRoot $backupRoot)
            $dohSnapshots = @()
            $dnsTransactionCommitted = $false
            $applyError = $null
            $rollbackErrors = [Collections.Generic.List[string]]::new()

            try {
                if ($dohSupported -and -not [string]::IsNullOrWhiteSpace($dohTemplate)) {
                    foreach ($ip in @($ipv4 + $ipv6)) {
                        $existing = Get-DnsClientDohServerAddress -ServerAddress $ip -ErrorAction SilentlyContinue | Select-Object -First 1
                        $dohSnapshots += [pscustomobject]@{
                            ServerAddress = $ip
                            Exists = $null -ne $existing
                            DohTemplate = if ($existing) { [string]$existing.DohTemplate } else { '' }
                            AllowFallbackToUdp = if ($existing) { [bool]$existing.AllowFallbackToUdp } else { $false }
                            AutoUpgrade = if ($existing) { [bool]$existing.AutoUpgrade } else { $false }
                        }

                        if ($existing) {
                            Set-DnsClientDohServerAddress -ServerAddress $ip -DohTemplate $dohTemplate -AllowFallbackToUdp $false -AutoUpgrade $true
                        }
                        else {
                            Add-DnsClientDohServerAddress -ServerAddress $ip -DohTemplate $dohTemplate -AllowFallbackToUdp $false -AutoUpgrade $true
                        }
                    }
                }

                foreach ($adapter in $adapters) {
                    Set-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -ServerAddresses $ipv4
                    Set-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -ServerAddresses $ipv6

                    if ($dohSupported -and -not [string]::IsNullOrWhiteSpace($dohTemplate)) {
                        $interfaceGuid = ([guid]$adapter.InterfaceGuid).ToString('B')
                        foreach ($ip in @($ipv4 + $ipv6)) {
                            $leaf = if ($ip.Contains(':')) { 'Doh6' } else { 'Doh' }
                            $path = "$interfaceParameters\$interfaceGuid\DohInterfaceSettings\$leaf\$ip"
                            New-Item -Path $path -Force | Out-Null
                            New-ItemProperty -Path $path -Name 'DohFlags' -Value 1 -PropertyType QWord -Force | Out-Null
                        }
                    }
                }

                Clear-DnsClientCache
                $dnsTransactionCommitted = $true
            }
            catch {
                $applyError = $_
            }
            finally {
                if (-not $dnsTransactionCommitted) {
                    foreach ($rollbackError in @(Restore-WinOneShotAdapterState -Snapshots $adapterSnapshots)) {
                        $rollbackErrors.Add($rollbackError)
                    }

                    if ($dohSupported) {
                        foreach ($snapshot in $dohSnapshots) {
                            try {
                                $current = Get-DnsClientDohServerAddress -ServerAddress $snapshot.ServerAddress -ErrorAction SilentlyContinue | Select-Object -First 1
                                if ($snapshot.Exists) {
                                    if ($current) {
                                        Set-DnsClientDohServerAddress -ServerAddress $snapshot.ServerAddress -DohTemplate $snapshot.DohTemplate -AllowFallbackToUdp $snapshot.AllowFallbackToUdp -AutoUpgrade $snapshot.AutoUpgrade
                                    }
                                    else {
                                        Add-DnsClientDohServerAddress -ServerAddress $snapshot.ServerAddress -DohTemplate $snapshot.DohTemplate -AllowFallbackToUdp $snapshot.AllowFallbackToUdp -AutoUpgrade $snapshot.AutoUpgrade
                                    }
                                }
                                elseif ($current) {
                                    Remove-DnsClientDohServerAddress -ServerAddress $snapshot.ServerAddress -Confirm:$false
                                }
                            }
                            catch {
                                $rollbackErrors.Add("Global DoH registration $($snapshot.ServerAddress): $($_.Exception.Message)")
                            }
                        }
                    }

                    Clear-DnsClientCache -ErrorAction SilentlyContinue
                }

                if ($rollbackErrors.Count -eq 0) {
                    Remove-WinOneShotAdapterBackups -Snapshots $adapterSnapshots
                }
                else {
                    Write-Error "DNS rollback errors: $($rollbackErrors -join '; '). Recovery backups were retained." -ErrorAction Continue
                }
            }

            if ($null -ne $applyError) {
                if ($rollbackErrors.Count -gt 0) {
                    throw "DNS change failed: $($applyError.Exception.Message) Rollback errors: $($rollbackErrors -join '; ')"
                }
                throw $applyError
            }
            """;

        // The mutex wrapper runs around the whole script, snapshots and rollback included.
        return WrapDnsTransaction(script);
    }

    /// <summary>
    /// The DHCP path resets both address families to automatic DNS and deletes each adapter's
    /// DohInterfaceSettings key, with the same snapshot, rollback and backup handling as Build but
    /// no global DoH registrations to undo.
    /// </summary>
    private static string BuildDhcpScript()
    {
        // This raw string is not interpolated, so the doubled braces stay as literal text and the
        // single braces of PowerShell script blocks need no escaping; the placeholder is swapped
        // for the helpers below.
        var script =
            """
            {{ADAPTER_TRANSACTION_HELPERS}}

            $ErrorActionPreference = 'Stop'
            $adapters = @(Get-NetAdapter | Where-Object { $_.Status -eq 'Up' })
            if ($adapters.Count -eq 0) {
                throw 'No active network adapters were found.'
            }

            $interfaceParameters = 'HKLM:\System\CurrentControlSet\Services\Dnscache\InterfaceSpecificParameters'
            $backupRoot = Join-Path (Join-Path $env:ProgramFiles 'WinOneShot') 'State\DnsBackups'
            New-Item -Path $backupRoot -ItemType Directory -Force | Out-Null
            $adapterSnapshots = @(Get-WinOneShotAdapterSnapshots -Adapters $adapters -InterfaceParameters $interfaceParameters -BackupRoot $backupRoot)
            $dnsTransactionCommitted = $false
            $applyError = $null
            $rollbackErrors = @()
            try {
                foreach ($adapter in $adapters) {
                    Set-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -ResetServerAddresses
                    $interfaceGuid = ([guid]$adapter.InterfaceGuid).ToString('B')
                    $settingsPath = "$interfaceParameters\$interfaceGuid\DohInterfaceSettings"
                    if (Test-Path $settingsPath) {
                        Remove-Item -Path $settingsPath -Recurse -Force
                    }
                }

                Clear-DnsClientCache
                $dnsTransactionCommitted = $true
            }
            catch {
                $applyError = $_
            }
            finally {
                if (-not $dnsTransactionCommitted) {
                    $rollbackErrors = @(Restore-WinOneShotAdapterState -Snapshots $adapterSnapshots)
                    Clear-DnsClientCache -ErrorAction SilentlyContinue
                }

                if ($rollbackErrors.Count -eq 0) {
                    Remove-WinOneShotAdapterBackups -Snapshots $adapterSnapshots
                }
                else {
                    Write-Error "DHCP rollback errors: $($rollbackErrors -join '; '). Recovery backups were retained." -ErrorAction Continue
                }
            }

            if ($null -ne $applyError) {
                if ($rollbackErrors.Count -gt 0) {
                    throw "DHCP reset failed: $($applyError.Exception.Message) Rollback errors: $($rollbackErrors -join '; ')"
                }
                throw $applyError
            }
            """;

        // Ordinal replacement of the whole placeholder inserts the helper functions unchanged.
        return WrapDnsTransaction(
            script.Replace(
                "{{ADAPTER_TRANSACTION_HELPERS}}",
                AdapterTransactionHelpers,
                StringComparison.Ordinal));
    }

    /// <summary>
    /// The script waits up to 30 seconds for the named mutex and throws if another DNS change still
    /// holds it. An AbandonedMutexException means an earlier holder ended without releasing, and
    /// the waiting thread then owns the mutex, so it is treated as acquired. ReleaseMutex is called
    /// only when ownership was gained, while Dispose always runs, so a timed-out wait never
    /// releases a mutex it does not own.
    /// </summary>
    private static string WrapDnsTransaction(string actionScript) =>
        $$"""
        $ErrorActionPreference = 'Stop'
        $dnsMutex = [Threading.Mutex]::new($false, '{{TransactionMutexName}}')
        $dnsMutexAcquired = $false
        try {
            try {
                $dnsMutexAcquired = $dnsMutex.WaitOne([TimeSpan]::FromSeconds(30))
            }
            catch [Threading.AbandonedMutexException] {
                $dnsMutexAcquired = $true
            }

            if (-not $dnsMutexAcquired) {
                throw 'Timed out waiting for another DNS change to finish.'
            }

            {{actionScript}}
        }
        finally {
            if ($dnsMutexAcquired) {
                $dnsMutex.ReleaseMutex()
            }
            $dnsMutex.Dispose()
        }
        """;

    /// <summary>
    /// IPAddress.TryParse returns false for null, so a missing address fails here with the field
    /// name in the message.
    /// </summary>
    private static void ValidateAddress(string address, string parameterName)
    {
        if (!IPAddress.TryParse(address, out _))
        {
            throw new ArgumentException($"{parameterName} must be an IP address.", parameterName);
        }
    }

    private static void ValidateDohTemplate(string? template)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return;
        }

        // The value must be an absolute URI with the https scheme, compared without regard to
        // case; a relative path or an http URL is rejected.
        if (!Uri.TryCreate(template, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("DohTemplate must be an HTTPS URL.", nameof(template));
        }
    }

    /// <summary>
    /// Doubles single quotes, including the typographic ones PowerShell also reads as quotes, so
    /// each value stays inside its single-quoted PowerShell literal, for example "a'b" becomes
    /// "a''b".
    /// </summary>
    private static string Escape(string value) =>
        Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0");
}
