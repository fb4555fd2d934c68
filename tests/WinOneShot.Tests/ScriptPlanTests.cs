/*
 * Tests the planner that splits a tweak's PowerShell text into ordered steps. Recognized registry,
 * service and scheduled-task commands become native operations; the other lines stay PowerShell.
 * Also tests the status lines shown while steps run. A comment or output line between native lines
 * stays in place as one PowerShell step. A command the planner cannot map keeps the whole script
 * as a single PowerShell step.
 */
using System.Globalization;
using System.Management.Automation.Language;
using Xunit;

namespace WinOneShot.Tests;

public class ScriptPlanTests
{
    [Fact]
    public void RegistryWritesBecomeNativeWithTheirValueKind()
    {
        var number = Assert.Single(NativeScriptOperationPlanner.CreatePlan(
            @"Set-ItemProperty -Path ""HKLM:\SOFTWARE\Policies\Microsoft\Windows\System"" -Name ""EnableActivityFeed"" -Value 0"));
        var text = Assert.Single(NativeScriptOperationPlanner.CreatePlan(
            @"New-ItemProperty -Path HKCU:\Software\Test -Name Flag -Value ""1"" -Force"));
        var hex = Assert.Single(NativeScriptOperationPlanner.CreatePlan(
            @"Set-ItemProperty -Path HKCU:\Software\Test -Name Mask -Value 0x10"));

        Assert.Equal(
            new NativeScriptOperation(NativeScriptOperationKind.SetRegistryValue, @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\System", "EnableActivityFeed", 0, "DWord"),
            number.NativeOperation);
        Assert.Equal(
            new NativeScriptOperation(NativeScriptOperationKind.SetRegistryValue, @"HKEY_CURRENT_USER\Software\Test", "Flag", "1", "String"),
            text.NativeOperation);
        Assert.Equal(
            new NativeScriptOperation(NativeScriptOperationKind.SetRegistryValue, @"HKEY_CURRENT_USER\Software\Test", "Mask", 16, "DWord"),
            hex.NativeOperation);
    }

    [Fact]
    public void DeletesServicesAndTasksBecomeNativeOperations()
    {
        var plan = NativeScriptOperationPlanner.CreatePlan(string.Join('\n',
            @"Remove-ItemProperty -Path ""HKCU:\Software\Test"" -Name ""Old""",
            "Set-Service -Name diagtrack -StartupType Disabled",
            @"Disable-ScheduledTask -TaskName ""DmClient"" -TaskPath ""\Microsoft\Windows\Feedback\Siuf\"""));

        // The lowercase service name comes back as DiagTrack, and the task path and task name are
        // joined into one target.
        Assert.Equal(
            new[]
            {
                new NativeScriptOperation(NativeScriptOperationKind.DeleteRegistryValue, @"HKEY_CURRENT_USER\Software\Test", "Old"),
                new NativeScriptOperation(NativeScriptOperationKind.SetServiceStartupType, "DiagTrack", Value: "Disabled"),
                new NativeScriptOperation(NativeScriptOperationKind.DisableScheduledTask, @"\Microsoft\Windows\Feedback\Siuf\DmClient")
            },
            plan.Select(step => step.NativeOperation));
    }

    [Fact]
    public void PowerShellLinesBetweenNativeLinesStayInOrder()
    {
        var plan = NativeScriptOperationPlanner.CreatePlan(string.Join("\r\n",
            "Set-Service -Name DiagTrack -StartupType Disabled",
            "Write-Host \"one\"",
            "# a comment",
            "Write-Host \"two\"",
            "Set-Service -Name WerSvc -StartupType Manual"));

        // Three steps: native, then the three middle lines as one PowerShell step, then native
        // again.
        Assert.Equal(3, plan.Count);
        Assert.Equal("DiagTrack", plan[0].NativeOperation!.Target);
        // The lines were joined with CRLF, so CR is removed before comparing. The comment line
        // stays inside the step.
        Assert.Equal("Write-Host \"one\"\n# a comment\nWrite-Host \"two\"", plan[1].PowerShell!.Replace("\r", ""));
        Assert.Equal("WerSvc", plan[2].NativeOperation!.Target);
    }

    [Fact]
    public void AnUnknownCommandKeepsTheWholeScriptAsPowerShell()
    {
        const string script = "Set-Service -Name DiagTrack -StartupType Disabled\nStop-Process -Name OneDrive";

        // Stop-Process is not mapped, so even the mappable Set-Service line is not made native.
        // The text comes back unchanged as one step.
        var step = Assert.Single(NativeScriptOperationPlanner.CreatePlan(script));

        Assert.Equal(script, step.PowerShell);
        Assert.Null(step.NativeOperation);
    }

    [Fact]
    public void StatusNamesTheCommandThatDoesTheWork()
    {
        // The status texts are localized, so the English culture is fixed here.
        using var culture = new CultureScope("en-US");
        var native = ScriptExecutionStep.NativeStep(new NativeScriptOperation(NativeScriptOperationKind.SetServiceStartupType, "DiagTrack", Value: "Disabled"));
        var script = ScriptExecutionStep.PowerShellStep("Write-Host 'Stopping'\nStop-Service -Name DiagTrack");
        var quiet = ScriptExecutionStep.PowerShellStep("$x = 1");

        // The zero-based index 0 is shown as step 1 of 3.
        Assert.Equal("Setting service DiagTrack to Disabled (step 1 of 3)...", TweakScriptStatusFormatter.FormatRunningStep(native, 0, 3));
        // A PowerShell step is named after the first command that does work, skipping the
        // Write-Host line.
        Assert.Equal("Running Stop-Service (step 2 of 3)...", TweakScriptStatusFormatter.FormatRunningStep(script, 1, 3));
        // An assignment alone has no command to name, so the generic text is used.
        Assert.Equal("Running step 3 of 3...", TweakScriptStatusFormatter.FormatRunningStep(quiet, 2, 3));
        Assert.Equal("Applying tweaks: Running", TweakScriptStatusFormatter.FormatOperationStatus("Applying tweaks", "Running"));
    }

    private sealed class CultureScope : IDisposable
    {
        /// <summary>
        /// Captured before the constructor changes the culture, so Dispose can restore it.
        /// </summary>
        private readonly CultureInfo previous = CultureInfo.CurrentUICulture;

        public CultureScope(string name) => CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(name);

        public void Dispose() => CultureInfo.CurrentUICulture = previous;
    }
}
