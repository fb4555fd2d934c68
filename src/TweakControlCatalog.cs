/*
 * Turns the tweak entries of a Root into typed control definitions and drops entries that cannot
 * be shown meaningfully. Each non-null entry gets a kind from its Type string, or failing that
 * from its name prefix. Combo boxes get parsed options, while checkboxes and toggles must carry at
 * least one state field. Invalid entries become null and are filtered out, so the result holds
 * only usable definitions, in the root's enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WinOneShot
{
    /// <summary>
    /// How TweaksTab presents one tweak.
    /// </summary>
    internal enum TweakControlKind
    {
        Checkbox,
        Toggle,
        ComboBox,
        Button
    }

    /// <summary>
    /// A typed, immutable control model.
    /// </summary>
    internal sealed record TweakControlDefinition(
        string Name,
        WPFTweaks Tweak,
        TweakControlKind Kind,
        IReadOnlyList<string> Options);

    internal static class TweakControlCatalog
    {
        public static IReadOnlyList<TweakControlDefinition> Create(Root root)
        {
            ArgumentNullException.ThrowIfNull(root);

            // Null values are dropped first because CreateDefinition reads tweak fields without a
            // null check.
            return root
                .Where(entry => entry.Value is not null)
                .Select(entry => CreateDefinition(entry.Key, entry.Value))
                .Where(definition => definition is not null)
                .Select(definition => definition!)
                .ToArray();
        }

        private static TweakControlDefinition? CreateDefinition(string name, WPFTweaks tweak)
        {
            var kind = GetKind(name, tweak.Type);
            // Only combo boxes parse options; every other kind gets an empty list, so Options is
            // never null.
            var options = kind == TweakControlKind.ComboBox
                ? ParseOptions(tweak.ComboItems)
                : Array.Empty<string>();

            // Checkboxes and toggles must have a reversible state contract, or they are
            // invalid rather than undoable.
            var hasStateContract = tweak.registry?.Length > 0 ||
                                   tweak.service?.Length > 0 ||
                                   tweak.ScheduledTask?.Length > 0 ||
                                   tweak.appx?.Length > 0 ||
                                   tweak.InvokeScript?.Length > 0 ||
                                   tweak.UndoScript?.Length > 0;
            // Buttons skip both checks and are kept whatever fields they carry.
            if (kind is TweakControlKind.Checkbox or TweakControlKind.Toggle && !hasStateContract)
            {
                return null;
            }

            // A selector without concrete choices has no defensible default selection.
            if (kind == TweakControlKind.ComboBox && options.Count == 0)
            {
                return null;
            }

            return new TweakControlDefinition(name, tweak, kind, options);
        }

        /// <summary>
        /// Type is compared case-insensitively. A null or unrecognized type falls back to the name,
        /// so Type "Slider" with name "WPFToggleX" becomes a Toggle, and with any other name a
        /// Checkbox.
        /// </summary>
        private static TweakControlKind GetKind(string name, string? type)
        {
            if (string.Equals(type, "Toggle", StringComparison.OrdinalIgnoreCase))
            {
                return TweakControlKind.Toggle;
            }

            if (string.Equals(type, "Combobox", StringComparison.OrdinalIgnoreCase))
            {
                return TweakControlKind.ComboBox;
            }

            if (string.Equals(type, "Button", StringComparison.OrdinalIgnoreCase))
            {
                return TweakControlKind.Button;
            }

            if (string.Equals(type, "Checkbox", StringComparison.OrdinalIgnoreCase))
            {
                return TweakControlKind.Checkbox;
            }

            // Otherwise fall back on the control-name prefix.
            return name.StartsWith("WPFToggle", StringComparison.Ordinal)
                ? TweakControlKind.Toggle
                : TweakControlKind.Checkbox;
        }

        private static IReadOnlyList<string> ParseOptions(string? options)
        {
            if (string.IsNullOrWhiteSpace(options))
            {
                return Array.Empty<string>();
            }

            // A pipe switches the separator to pipes only, so "Very Low|High" gives "Very Low" and
            // "High". Without one, the text splits on whitespace, so "Low High" gives "Low" and
            // "High". Empty pieces are dropped in both cases.
            return options.Contains('|', StringComparison.Ordinal)
                ? options.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : options.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
