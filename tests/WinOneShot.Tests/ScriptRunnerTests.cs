/*
 * Tests script preparation and launch, DNS script building, reading a registry choice and the
 * single-operation status. Preparation strips a leading byte order mark and rewrites some
 * commands. Short scripts are passed as an encoded command; long ones are piped in. DNS scripts
 * accept only valid addresses and must parse. A registry choice is the state that every setting
 * matches. Only one operation runs at a time.
 */
using System.Management.Automation.Language;
using Xunit;

namespace WinOneShot.Tests;

public class ScriptRunnerTests
{
    [Fact]
    public void PreparedScriptsLoseTheirMarkAndToleratePartialCleanup()
    {
        // The leading U+FEFF is removed. The wildcard Remove-Item gains -ErrorAction
        // SilentlyContinue, so a file that cannot be deleted does not turn the step into an error.
        string cleanup = InvokeScriptManager.PrepareScript("\uFEFFRemove-Item -Path \"$Env:Temp\\*\" -Recurse -Force");
        string bitLocker = InvokeScriptManager.PrepareScript("Disable-BitLocker -MountPoint $Env:SystemDrive");
        const string untouched = "Get-Service DiagTrack";

        Assert.Equal("Remove-Item -Path \"$Env:Temp\\*\" -Recurse -Force -ErrorAction SilentlyContinue", cleanup);
        // The test only requires the BitLocker line to change while keeping the command.
        Assert.NotEqual("Disable-BitLocker -MountPoint $Env:SystemDrive", bitLocker);
        Assert.Contains("Disable-BitLocker", bitLocker);
        // A script with nothing to adjust comes back identical.
        Assert.Equal(untouched, InvokeScriptManager.PrepareScript(untouched));
    }

    [Fact]
    public void ShortScriptsGoOnTheCommandLineAndLongOnesThroughStandardInput()
    {
        var shortScript = InvokeScriptManager.CreatePowerShellInvocation("Write-Output 'ready'");
        // Four hundred lines of about twenty characters each give several kilobytes of script.
        var longScript = InvokeScriptManager.CreatePowerShellInvocation(
            string.Join('\n', Enumerable.Range(0, 400).Select(index => $"Write-Output 'line {index}'")));

        Assert.False(shortScript.UsesStandardInput);
        Assert.False(shortScript.StartInfo.RedirectStandardInput);
        Assert.Contains("-EncodedCommand", shortScript.StartInfo.Arguments);
        Assert.True(longScript.UsesStandardInput);
        Assert.True(longScript.StartInfo.RedirectStandardInput);
        Assert.DoesNotContain("-EncodedCommand", longScript.StartInfo.Arguments);
        // -Command - makes PowerShell read the script from standard input.
        Assert.Contains("-Command -", longScript.StartInfo.Arguments);
    }

    [Fact]
    public void DnsScriptsParseAndBadAddressesAreRefused()
    {
        var google = new DnsProviderDefinition
        {
            Primary = "8.8.8.8",
            Secondary = "8.8.4.4",
            Primary6 = "2001:4860:4860::8888",
            Secondary6 = "2001:4860:4860::8844",
            DohTemplate = "https://dns.google/dns-query"
        };

        string providerScript = DnsChangeScript.Build("Google", google);
        // PowerShell's own parser checks that the generated text is valid syntax.
        Parser.ParseInput(providerScript, out _, out ParseError[] providerErrors);
        Parser.ParseInput(DnsChangeScript.Build("DHCP", null), out _, out ParseError[] dhcpErrors);

        Assert.Empty(providerErrors);
        // Addresses are embedded as single-quoted strings.
        Assert.Contains("'8.8.4.4'", providerScript);
        Assert.Empty(dhcpErrors);
        // PowerShell treats a typographic right single quote as a quote inside single-quoted
        // strings, so the builder must escape it for the script to parse.
        google.DohTemplate = "https://dns.example/o\u2019neil/dns-query";
        Parser.ParseInput(DnsChangeScript.Build("Google", google), out _, out ParseError[] quotedErrors);
        Assert.Empty(quotedErrors);
        // An address that carries extra commands is refused with an exception instead of being
        // embedded.
        Assert.Throws<ArgumentException>(() => DnsChangeScript.Build("Google", new DnsProviderDefinition
        {
            Primary = "8.8.8.8'; Remove-Item C:\\ -Recurse; '",
            Secondary = "8.8.4.4",
            Primary6 = "2001:4860:4860::8888",
            Secondary6 = "2001:4860:4860::8844"
        }));
        // A named provider without a definition is refused. Only the DHCP build above accepts
        // null.
        Assert.Throws<ArgumentException>(() => DnsChangeScript.Build("Google", null));
    }

    [Fact]
    public void RegistryChoiceIsTheStateEverySettingMatches()
    {
        var overlay = new RegistryEntry
        {
            Name = "OverlayTestMode",
            Type = "DWord",
            DefaultValue = "0",
            Values = new() { ["Enabled"] = "<RemoveEntry>", ["Compatibility"] = "5", ["Fully Disabled"] = "5" }
        };
        var disable = new RegistryEntry
        {
            Name = "DisableOverlays",
            Type = "DWord",
            DefaultValue = "0",
            Values = new() { ["Enabled"] = "<RemoveEntry>", ["Compatibility"] = "<RemoveEntry>", ["Fully Disabled"] = "1" }
        };
        // "<RemoveEntry>" means the value is absent. Enabled needs both absent, Compatibility
        // needs 5 and absent, and Fully Disabled needs 5 and 1.
        RegistryEntry[] registry = [overlay, disable];

        // The fake read treats null as a missing value and any other value as a present DWord.
        string? State(object? overlayValue, object? disableValue) => RegistryComboManager.FindState(registry, setting =>
        {
            object? value = setting == overlay ? overlayValue : disableValue;
            return new RegistryValueSnapshot(value is not null, value, value is null ? null : "DWord");
        });

        Assert.Equal("Enabled", State(null, null));
        Assert.Equal("Compatibility", State(5, null));
        Assert.Equal("Fully Disabled", State(5, 1));
        // 7 matches no state's value, so the result is null.
        Assert.Null(State(7, null));
    }

    [Fact]
    public void OneOperationRunsAtATimeUntilAnyTerminalStage()
    {
        var status = new TweakOperationStatus();
        TweakOperationStage[] terminal =
        [
            TweakOperationStage.Completed, TweakOperationStage.Canceled, TweakOperationStage.Failed,
            TweakOperationStage.CompletedWithBackgroundCleanup
        ];

        foreach (TweakOperationStage stage in terminal)
        {
            // Each loop iteration starts anew, which works only if the previous terminal stage
            // freed the status.
            Assert.True(status.TryStart("Applying tweaks", "Starting"));
            // A second start is refused while the first operation is running.
            Assert.False(status.TryStart("Undoing tweaks", "Starting"));
            status.Report(TweakOperationStage.Running, "Halfway", 60);
            // Reporting 20 after 60 still gives 60, so progress never moves backwards.
            Assert.Equal(60, status.Report(TweakOperationStage.Verifying, "Checking", 20).Progress);
            Assert.True(status.Report(stage, "Done").IsTerminal, stage.ToString());
        }

        // After the last terminal stage nothing is running, so a further report throws.
        Assert.Throws<InvalidOperationException>(() => status.Report(TweakOperationStage.Running, "late"));
    }
}
