/*
 * Relaunches the running program through the shell's runas verb so Windows asks for administrator
 * rights, passing along the current command-line arguments. TryRestartElevated reports success or
 * an error message instead of throwing, and CreateStartInfo builds the start settings it uses.
 */
using System.Diagnostics;
using System.IO;

namespace WinOneShot;

internal static class ElevationLauncher
{
    internal static bool TryRestartElevated(out string error)
    {
        try
        {
            Process.Start(CreateStartInfo(Environment.ProcessPath, Environment.GetCommandLineArgs()));
            error = string.Empty;
            return true;
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error code 1223 from the shell launch is reported with its own message; every
            // other failure keeps the exception's message.
            error = "The administrator prompt was canceled.";
            return false;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    internal static ProcessStartInfo CreateStartInfo(string? processPath, string[] commandLineArgs)
    {
        if (string.IsNullOrWhiteSpace(processPath))
        {
            throw new InvalidOperationException("The current executable path is unavailable.");
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = processPath,
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory
        };

        // Element 0 of the argument array normally names the executable itself, already set as
        // FileName, so it is skipped; under the dotnet host it is kept and passed on. For "dotnet
        // app.dll --x", both app.dll and --x are forwarded.
        var firstArgument = string.Equals(
            Path.GetFileNameWithoutExtension(processPath),
            "dotnet",
            StringComparison.OrdinalIgnoreCase)
            ? 0
            : 1;
        for (var index = firstArgument; index < commandLineArgs.Length; index++)
        {
            startInfo.ArgumentList.Add(commandLineArgs[index]);
        }

        return startInfo;
    }
}
