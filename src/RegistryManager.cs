/*
 * Reads, writes and deletes Windows registry values, and applies a named set of values across
 * several registry entries as one all-or-nothing step. RegistryComboManager.GetState reads each
 * entry's live value and reports the first configured state they all match. ApplyState takes a
 * machine-wide named mutex, snapshots every entry, and writes the requested state through
 * RegistryManager. It then reads every entry back, and on any failure writes the snapshots back
 * and checks them too. RegistryManager splits a path at its first backslash, resolves the hive
 * name to a root key, and reports each step through the caller's log callback.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Runtime.Versioning;

namespace WinOneShot
{
    /// <summary>
    /// Exists is false when the hive, key or value is missing; Kind holds the RegistryValueKind
    /// name, such as "DWord", only for a value that exists.
    /// </summary>
    internal sealed record RegistryValueSnapshot(bool Exists, object? Value, string? Kind = null);

    internal static class RegistryComboManager
    {
        /// <summary>
        /// The Global\ prefix makes the name visible across sessions, so combo applies from
        /// separate processes on the machine are serialized, not only those in one session.
        /// </summary>
        internal const string TransactionMutexName = @"Global\WinOneShot-RegistryCombo";

        // Returns the configured state currently present in the Windows registry, or null if none match.
        // The first registry setting is the primary key. A match requires every configured RegistryEntry
        // to define that state and the live value to match that setting's state.
        [SupportedOSPlatform("windows")]
        public static string? GetState(IReadOnlyList<RegistryEntry> registry)
        {
            // Supplies the real registry reader; FindState holds the matching rule so it can be
            // driven with any reader.
            return FindState(registry, ReadValue);
        }

        // Testable form of the reconciliation rule. A state marked <RemoveEntry> matches when the live
        // value equals the setting's default; any other state must match both the value and its kind.
        internal static string? FindState(
            IReadOnlyList<RegistryEntry> registry,
            Func<RegistryEntry, RegistryValueSnapshot> readValue)
        {
            // With no entries, or a primary entry that defines no states, there is no candidate
            // state, so the result is null.
            if (registry.Count == 0 || !registry[0].Values.Any())
            {
                return null;
            }

            // States are tried in the order the primary entry's Values enumerates them, and the
            // first full match wins; a state missing from any other entry can never match.
            foreach (var state in registry[0].Values.Keys)
            {
                var allMatch = registry.All(
                    setting =>
                    {
                        if (!setting.Values.TryGetValue(state, out var configuredValue))
                        {
                            return false;
                        }

                        var current = readValue(setting);
                        // An absent value counts as the setting's DefaultValue. For example, with
                        // DefaultValue "1", a deleted value reads as "1".
                        var currentValue = current.Exists && current.Value is not null
                            ? current.Value.ToString()
                            : setting.DefaultValue;

                        if (string.Equals(configuredValue, "<RemoveEntry>", StringComparison.Ordinal))
                        {
                            // Only the text is compared here, not the kind, so an explicitly
                            // stored value equal to the default also matches a removal state.
                            return string.Equals(currentValue, setting.DefaultValue, StringComparison.Ordinal);
                        }

                        // Values compare as text, so a stored DWord 1 matches "1"; the kind name
                        // compares case-insensitively, so "dword" matches "DWord".
                        return string.Equals(currentValue, configuredValue, StringComparison.Ordinal)
                            && string.Equals(current.Kind, setting.Type, StringComparison.OrdinalIgnoreCase);
                    });

                if (allMatch)
                {
                    return state;
                }
            }

            return null;
        }

        [SupportedOSPlatform("windows")]
        public static bool ApplyState(IReadOnlyList<RegistryEntry> registry, string state, Action<string> log)
        {
            // Every entry must define the state before anything is written, so no partial write
            // can begin; an empty list is rejected as well.
            if (registry.Count == 0 || registry.Any(setting => !setting.Values.ContainsKey(state)))
            {
                log($"[Error] Registry combobox state '{state}' is not defined for every setting.");
                return false;
            }

            // ownsMutex makes the finally block release only a mutex this thread actually
            // acquired, since releasing an unowned mutex throws.
            Mutex? mutex = null;
            var ownsMutex = false;
            try
            {
                mutex = new Mutex(false, TransactionMutexName);
                try
                {
                    // Waits up to 30 seconds for another holder to finish; a timeout returns
                    // false.
                    ownsMutex = mutex.WaitOne(TimeSpan.FromSeconds(30));
                }
                catch (AbandonedMutexException)
                {
                    // Ownership is now held by this caller; continue and release normally.
                    ownsMutex = true;
                }

                if (!ownsMutex)
                {
                    log("[Error] Timed out waiting for another registry combobox operation to finish.");
                    return false;
                }

                // The snapshot, writes, verification and rollback all run inside the mutex, so two
                // callers' transactions never interleave.
                return ApplyStateTransaction(registry, state, log);
            }
            catch (Exception exception)
            {
                // Covers failures creating or waiting on the mutex and anything else that escapes
                // the transaction, all reported as false.
                log($"[Error] Unable to serialize the registry combobox operation: {exception.Message}");
                return false;
            }
            finally
            {
                if (ownsMutex)
                {
                    mutex?.ReleaseMutex();
                }

                mutex?.Dispose();
            }
        }

        [SupportedOSPlatform("windows")]
        private static bool ApplyStateTransaction(
            IReadOnlyList<RegistryEntry> registry,
            string state,
            Action<string> log)
        {
            (RegistryEntry setting, RegistryValueSnapshot previous)[] previousValues;
            try
            {
                // One snapshot per entry is taken before any write; if any entry cannot be read,
                // the transaction stops with nothing changed.
                previousValues = registry.Select(
                    setting => (setting, ReadValue(setting))).ToArray();
            }
            catch (Exception exception)
            {
                log($"[Error] Unable to read the current registry combobox state: {exception.Message}");
                return false;
            }

            try
            {
                foreach (var (setting, previous) in previousValues)
                {
                    var value = setting.Values[state];
                    // Passing previous.Exists lets a removal skip the delete when the value was
                    // already absent; a failed write becomes an exception so the single catch
                    // below runs the rollback.
                    if (!WriteValue(setting, value, previous.Exists, log))
                    {
                        throw new InvalidOperationException($"Unable to write {setting.Path}\\{setting.Name}.");
                    }
                }

                // This check is stricter than FindState: a removal state passes only when the
                // value is truly absent, not merely equal to the default.
                if (registry.All(setting => ValueMatches(setting, setting.Values[state])))
                {
                    log($"Applied registry combobox state: {state}");
                    return true;
                }

                // Writes that reported success but read back differently are rolled back as well.
                throw new InvalidOperationException("The registry values did not match the requested state.");
            }
            catch (Exception exception)
            {
                log($"[Error] Unable to apply registry combobox state '{state}': {exception.Message}");

                var rollbackSucceeded = true;
                // Rollback covers every entry, including entries not yet written, and continues
                // after a failed restore so that as many entries as possible are restored.
                foreach (var (setting, previous) in previousValues)
                {
                    // An absent original maps to the removal marker, and valueExists true forces
                    // the delete of whatever this attempt wrote; previous.Kind restores the
                    // original kind instead of setting.Type.
                    var previousValue = previous.Exists ? previous.Value : "<RemoveEntry>";
                    rollbackSucceeded &= WriteValue(setting, previousValue, true, log, previous.Kind);
                }

                try
                {
                    // The restore is confirmed by reading back: existence must equal the snapshot,
                    // and an existing value must match both its text and its kind.
                    rollbackSucceeded &= previousValues.All(
                        previous =>
                        {
                            var current = ReadValue(previous.setting);
                            return current.Exists == previous.previous.Exists
                                && (!current.Exists
                                    || (string.Equals(
                                            current.Value?.ToString(),
                                            previous.previous.Value?.ToString(),
                                            StringComparison.Ordinal)
                                        && string.Equals(
                                            current.Kind,
                                            previous.previous.Kind,
                                            StringComparison.OrdinalIgnoreCase)));
                        });
                }
                catch
                {
                    // A read failure during this check counts as a failed rollback.
                    rollbackSucceeded = false;
                }

                log(rollbackSucceeded
                    ? "Previous registry combobox values were restored."
                    : "[Error] One or more previous registry combobox values could not be restored.");
                // The result is false whether or not the rollback worked; only the log line tells
                // the two outcomes apart.
                return false;
            }
        }

        [SupportedOSPlatform("windows")]
        private static bool WriteValue(
            RegistryEntry setting,
            object? value,
            bool valueExists,
            Action<string> log,
            string? valueType = null)
        {
            var normalizedPath = NormalizeRegistryPath(setting.Path);
            // The marker is matched on the value's text; when the value is already known to be
            // absent, no delete is attempted and the result is success.
            if (value?.ToString()?.Equals("<RemoveEntry>", StringComparison.Ordinal) == true)
            {
                return !valueExists || RegistryManager.DeleteRegistryValue(normalizedPath, setting.Name, log);
            }

            // A null value is not written and returns false; valueType overrides setting.Type so
            // the rollback can write back the kind that was originally stored.
            return value is not null
                && RegistryManager.ChangeRegistryKey(
                    normalizedPath,
                    setting.Name,
                    value,
                    valueType ?? setting.Type,
                    log);
        }

        [SupportedOSPlatform("windows")]
        private static bool ValueMatches(RegistryEntry setting, string configuredValue)
        {
            var current = ReadValue(setting);

            if (configuredValue.Equals("<RemoveEntry>", StringComparison.Ordinal))
            {
                return !current.Exists;
            }

            return current.Exists
                && string.Equals(current.Value?.ToString(), configuredValue, StringComparison.Ordinal)
                && string.Equals(current.Kind, setting.Type, StringComparison.OrdinalIgnoreCase);
        }

        [SupportedOSPlatform("windows")]
        private static RegistryValueSnapshot ReadValue(RegistryEntry setting)
        {
            // Splits at the first backslash only. For example, "HKLM:\Software\X" normalizes to
            // "HKEY_LOCAL_MACHINE\Software\X" and splits into "HKEY_LOCAL_MACHINE" and
            // "Software\X"; a path with no backslash reads as missing.
            var parts = NormalizeRegistryPath(setting.Path).Split(['\\'], 2);
            if (parts.Length != 2)
            {
                return new RegistryValueSnapshot(false, null);
            }

            // The write path's hive lookup is used, so short hive prefixes without the colon, such
            // as "HKLM", read back as they were written; an unknown hive reads as missing.
            var hive = RegistryManager.ResolveHive(parts[0], _ => { });

            if (hive is null)
            {
                return new RegistryValueSnapshot(false, null);
            }

            using var key = hive.OpenSubKey(parts[1], false);
            if (key is null)
            {
                return new RegistryValueSnapshot(false, null);
            }

            // A fresh sentinel object tells an absent value apart by reference.
            // DoNotExpandEnvironmentNames keeps ExpandString data unexpanded, so comparisons and
            // snapshots use the stored text.
            var missing = new object();
            var value = key.GetValue(setting.Name, missing, RegistryValueOptions.DoNotExpandEnvironmentNames);
            return value == missing
                ? new RegistryValueSnapshot(false, null)
                : new RegistryValueSnapshot(true, value, key.GetValueKind(setting.Name).ToString());
        }

        private static string NormalizeRegistryPath(string path)
        {
            // Replaces colon-suffixed short prefixes with full hive names wherever they occur in
            // the string; a prefix without the colon is left for ResolveHive.
            return path
                .Replace("HKLM:", "HKEY_LOCAL_MACHINE", StringComparison.Ordinal)
                .Replace("HKCU:", "HKEY_CURRENT_USER", StringComparison.Ordinal)
                .Replace("HKCR:", "HKEY_CLASSES_ROOT", StringComparison.Ordinal)
                .Replace("HKU:", "HKEY_USERS", StringComparison.Ordinal)
                .Replace("HKCC:", "HKEY_CURRENT_CONFIG", StringComparison.Ordinal);
        }
    }

    internal static class RegistryManager
    {
        [SupportedOSPlatform("windows")]
        public static bool ChangeRegistryKey(string keyPath, string valueName, object valueData, string valueType, Action<string> log)
        {
            try
            {
                // Logged before the path is parsed, so an invalid path still leaves this line in
                // the log.
                log($"Attempting to set registry key: {keyPath}\\{valueName} = {valueData}");

                var parts = keyPath.Split(['\\'], 2);
                if (parts.Length != 2)
                {
                    log($"Invalid registry key path: {keyPath}");
                    return false;
                }

                var hive = ResolveHive(parts[0], log);
                if (hive is null)
                {
                    return false;
                }

                var subKeyPath = parts[1];
                // Parsing ignores case, so "dword" gives RegistryValueKind.DWord; an unknown kind
                // name throws and is reported by the catch below as false.
                var parsedValueType = Enum.Parse<RegistryValueKind>(valueType, true);

                // Check if value is already set — skip write if it matches, but
                // only when the stored value's kind also matches. A coincidental
                // string match with the wrong kind (e.g. REG_SZ where REG_BINARY
                // is expected) must still be overwritten; otherwise reading it
                // back later would surface as a deserialization failure.
                object? existingValue = null;
                RegistryValueKind? existingKind = null;
                // Read errors are ignored, so a value that cannot be read simply leads to a write
                // attempt.
                try
                {
                    using var readKey = hive.OpenSubKey(subKeyPath, false);
                    // GetValue without options expands environment names, so an ExpandString value
                    // is compared here by its expanded text, not by what the combo reader sees.
                    existingValue = readKey?.GetValue(valueName);
                    if (existingValue != null)
                    {
                        existingKind = readKey?.GetValueKind(valueName);
                    }
                }
                catch { }

                if (existingValue != null &&
                    string.Equals(existingValue.ToString(), valueData.ToString(), StringComparison.Ordinal) &&
                    existingKind == parsedValueType)
                {
                    log($"Value already set, skipping: {keyPath}\\{valueName}");
                    return true;
                }

                log($"Opening/Creating subkey: {subKeyPath}");
                // CreateSubKey also creates any missing intermediate keys along subKeyPath.
                using var key = hive.CreateSubKey(subKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key is null)
                {
                    log($"Failed to create/open registry key: {keyPath}");
                    return false;
                }

                log($"Successfully opened/created key, setting value...");
                // Data that cannot be stored as the parsed kind throws and is reported below as
                // false.
                key.SetValue(valueName, valueData, parsedValueType);

                // A null existingValue means the value was absent or unreadable, and either case
                // is logged as created.
                var action = existingValue is null
                    ? $"Created registry key '{keyPath}' value '{valueName}' to '{valueData}'."
                    : $"Changed registry key '{keyPath}' value '{valueName}' from '{existingValue}' to '{valueData}'.";
                log(action);
                return true;
            }
            catch (Exception ex)
            {
                log($"Error changing registry entry '{keyPath}\\{valueName}': {ex.Message}");
                log($"Exception type: {ex.GetType().FullName}");
                log($"Stack trace: {ex.StackTrace}");
                return false;
            }
        }

        [SupportedOSPlatform("windows")]
        public static bool DeleteRegistryKey(string keyPath, Action<string> log)
        {
            try
            {
                var parts = keyPath.Split(['\\'], 2);
                if (parts.Length != 2)
                {
                    log($"Invalid registry key path: {keyPath}");
                    return false;
                }

                var hive = ResolveHive(parts[0], log);
                if (hive is null)
                {
                    return false;
                }

                var subKeyPath = parts[1];
                // A missing key counts as success, so deleting the same key twice still succeeds.
                using var subKey = hive.OpenSubKey(subKeyPath, true);
                if (subKey is null)
                {
                    log($"Registry key '{keyPath}' not found or already deleted.");
                    return true;
                }

                // Removes the key with all its subkeys; throwOnMissingSubKey false tolerates the
                // key vanishing after the check above.
                hive.DeleteSubKeyTree(subKeyPath, false);
                log($"Deleted registry key '{keyPath}'.");
                return true;
            }
            catch (Exception ex)
            {
                log($"Error deleting registry key '{keyPath}': {ex.Message}");
                return false;
            }
        }

        [SupportedOSPlatform("windows")]
        public static bool DeleteRegistryValue(string keyPath, string valueName, Action<string> log)
        {
            try
            {
                var parts = keyPath.Split(['\\'], 2);
                if (parts.Length != 2)
                {
                    log($"Invalid registry key path: {keyPath}");
                    return false;
                }

                var hive = ResolveHive(parts[0], log);
                if (hive is null)
                {
                    return false;
                }

                var subKeyPath = parts[1];
                using var subKey = hive.OpenSubKey(subKeyPath, true);
                if (subKey is null)
                {
                    log($"Registry value '{keyPath}\\{valueName}' not found or already deleted.");
                    return true;
                }

                try
                {
                    // With throwOnMissingValue false an absent value does not throw, so a missing
                    // key and a missing value both count as success.
                    subKey.DeleteValue(valueName, false);
                    log($"Deleted registry value '{keyPath}\\{valueName}'.");
                    return true;
                }
                catch (ArgumentException)
                {
                    log($"Registry value '{keyPath}\\{valueName}' not found or already deleted.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                log($"Error deleting registry value '{keyPath}\\{valueName}': {ex.Message}");
                return false;
            }
        }

        [SupportedOSPlatform("windows")]
        internal static RegistryKey? ResolveHive(string hiveName, Action<string> log)
        {
            // Matching ignores case and accepts both short and full names without a colon, so
            // "hklm" gives LocalMachine; any other name is logged and returns null.
            return hiveName.ToUpperInvariant() switch
            {
                "HKLM" or "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
                "HKCU" or "HKEY_CURRENT_USER" => Registry.CurrentUser,
                "HKCR" or "HKEY_CLASSES_ROOT" => Registry.ClassesRoot,
                "HKU" or "HKEY_USERS" => Registry.Users,
                "HKCC" or "HKEY_CURRENT_CONFIG" => Registry.CurrentConfig,
                _ => LogUnknownHive(hiveName, log)
            };
        }

        private static RegistryKey? LogUnknownHive(string hiveName, Action<string> log)
        {
            log($"Unknown registry hive: {hiveName}");
            return null;
        }
    }
}
