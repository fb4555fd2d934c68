/*
 * Holds one progress update as a text label and a percentage.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace WinOneShot
{
    /// <summary>
    /// Records compare equal when both Label and Percent match.
    /// </summary>
    internal sealed record Win11CreatorProgress(string Label, double Percent);
}
