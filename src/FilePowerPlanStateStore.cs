/*
 * Persists a power-plan state record to a single file and reads it back. Read accepts either a
 * bare GUID or a JSON object with SchemeGuid, an optional PreviousSchemeGuid and an optional
 * PendingCleanupSchemeGuids list. Any malformed content comes back from Read as
 * InvalidDataException. Write puts the same fields in a uniquely named temporary file beside the
 * target and then moves it over the target, so the target only ever receives a completely written
 * file. Exists and Delete act on the same path, and Read expects the file to be present.
 */
namespace WinOneShot;

using System.Text.Json;

internal sealed class FilePowerPlanStateStore : IPowerPlanStateStore
{
    public FilePowerPlanStateStore(string path)
    {
        Path = path;
    }

    internal string Path { get; }

    public bool Exists()
    {
        return File.Exists(Path);
    }

    public PowerPlanState Read()
    {
        // Trimming lets a bare GUID followed by a newline or spaces still parse in the legacy
        // form.
        var text = File.ReadAllText(Path).Trim();

        // Preserve compatibility with the legacy plain-GUID marker.
        if (Guid.TryParse(text, out var legacyScheme))
        {
            // A bare GUID carries no previous scheme and no cleanup list, so both come back null.
            return new PowerPlanState(legacyScheme, null, null);
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            // A failure in any of the three reads makes the whole record invalid, and the
            // short-circuit stops at the first failure; a root that is not an object fails in
            // TryReadGuid.
            if (!TryReadGuid(document.RootElement, "SchemeGuid", required: true, out var scheme) ||
                !TryReadGuid(document.RootElement, "PreviousSchemeGuid", required: false, out var previous) ||
                !TryReadGuidList(document.RootElement, "PendingCleanupSchemeGuids", out var pendingCleanup))
            {
                throw new InvalidDataException("The recorded Ultimate Performance state is invalid.");
            }

            // TryReadGuid leaves Guid.Empty when the optional property is absent or null, and that
            // is reported as having no previous scheme.
            return new PowerPlanState(scheme, previous == Guid.Empty ? null : previous, pendingCleanup);
        }
        catch (JsonException exception)
        {
            // Only JSON syntax errors arrive here, because structural problems are thrown directly
            // above, so callers handle one exception type for both.
            throw new InvalidDataException("The recorded Ultimate Performance state is invalid.", exception);
        }
    }

    public void Write(PowerPlanState state)
    {
        // GetDirectoryName returns null for a root path, and that path is rejected instead of
        // being passed on.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)
            ?? throw new InvalidOperationException("The power-plan state path has no directory."));

        // A fresh GUID in the name keeps concurrent writers apart, and CreateNew below fails
        // rather than reuse an existing file.
        var temporaryPath = $"{Path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // Both usings end with this block, which flushes the JSON and releases the handle
            // before File.Move needs the file.
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteString("SchemeGuid", state.SchemeGuid);

                if (state.PreviousSchemeGuid is { } previous)
                {
                    writer.WriteString("PreviousSchemeGuid", previous);
                }
                else
                {
                    // PreviousSchemeGuid is written in every case, as JSON null when absent, and
                    // Read turns that null back into null.
                    writer.WriteNull("PreviousSchemeGuid");
                }

                // A null or empty cleanup list leaves the property out, and Read then returns null
                // for it, so an empty list does not survive a round trip.
                if (state.PendingCleanupSchemeGuids is { Count: > 0 } pendingCleanup)
                {
                    writer.WriteStartArray("PendingCleanupSchemeGuids");
                    // Duplicates are dropped on write, as TryReadGuidList also drops them on read.
                    foreach (var schemeId in pendingCleanup.Distinct())
                    {
                        writer.WriteStringValue(schemeId);
                    }

                    writer.WriteEndArray();
                }

                writer.WriteEndObject();
            }

            // With overwrite set, an existing state file is replaced in one move.
            File.Move(temporaryPath, Path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists and this delete has no
            // effect; after a failure it removes the partial file.
            File.Delete(temporaryPath);
        }
    }

    public void Delete()
    {
        File.Delete(Path);
    }

    /// <summary>
    /// Finds propertyName case-insensitively on the root object and returns false when the root is
    /// not an object. It returns true when the value parses as a GUID string, true with Guid.Empty
    /// when the property is absent or null but not required, and false otherwise.
    /// </summary>
    private static bool TryReadGuid(
        JsonElement root,
        string propertyName,
        bool required,
        out Guid value)
    {
        value = Guid.Empty;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        JsonElement property = default;
        var found = false;
        // The first case-insensitive match wins, and later properties that differ only in casing
        // are ignored.
        foreach (var candidate in root.EnumerateObject())
        {
            if (string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                property = candidate.Value;
                found = true;
                break;
            }
        }

        if (!found || property.ValueKind == JsonValueKind.Null)
        {
            return !required;
        }

        return property.ValueKind == JsonValueKind.String
            && Guid.TryParse(property.GetString(), out value);
    }

    /// <summary>
    /// Returns true with null values when the property is absent or null, and true with the list
    /// when it is an array of GUID strings. It returns false for a non-object root, a non-array
    /// value or any element that is not a GUID string.
    /// </summary>
    private static bool TryReadGuidList(
        JsonElement root,
        string propertyName,
        out IReadOnlyList<Guid>? values)
    {
        values = null;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        JsonElement property = default;
        var found = false;
        foreach (var candidate in root.EnumerateObject())
        {
            if (string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                property = candidate.Value;
                found = true;
                break;
            }
        }

        if (!found || property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (property.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var parsed = new List<Guid>();
        foreach (var item in property.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String || !Guid.TryParse(item.GetString(), out var guid))
            {
                return false;
            }

            // Only the first occurrence of each GUID is kept, in its original order.
            if (!parsed.Contains(guid))
            {
                parsed.Add(guid);
            }
        }

        values = parsed;
        return true;
    }
}
