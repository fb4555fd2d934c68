/*
 * Builds a plain-text support report and a mailto fallback from Windows, hardware and runtime
 * details and the tails of recent .log files, and passes the text through Redact before returning
 * it. Log reading works in two steps. CaptureLogStartCheckpoints records, for each log, its
 * length, a SHA-256 fingerprint of its head and tail, and whether it ended on a newline.
 * ReadRecentLogs later uses that snapshot: a file that only grew is read from its old end, and a
 * rewritten one from its tail. Redact runs a fixed order of replacements, from profile paths
 * through addresses and SIDs to secrets and XML values, and DeleteExpiredSessionLogs prunes old
 * session logs whose process has ended.
 */
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WinOneShot;

internal static partial class SupportRequest
{
    /// <summary>
    /// Destination address for the mailto link built by CreateFallbackEmailUri; it also heads the
    /// report as its first line through EmailSubject.
    /// </summary>
    public const string Recipient = "support@winoneshot-help.example";
    public const string EmailSubject = "WinOneShot support request";
    /// <summary>
    /// Budget for the whole log section built by ReadRecentLogs, counted in characters of headers
    /// plus content before redaction.
    /// </summary>
    public const int MaximumLogCharacters = 32_768;
    /// <summary>
    /// Per-query WMI timeout applied by CreateHardwareSearcher, so a stalled query ends instead of
    /// blocking environment collection.
    /// </summary>
    private static readonly TimeSpan HardwareQueryTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Per-file cap passed to ReadFileTail; with the 32,768 total, four full files use the budget,
    /// so later files only fit when earlier ones are shorter.
    /// </summary>
    private const int MaximumCharactersPerLog = 8_192;
    private const int MaximumLogFiles = 8;
    /// <summary>
    /// Upper bound on SidContinuationRegex passes in Redact; each pass can extend a redacted SID
    /// onto one more following line.
    /// </summary>
    private const int MaximumSidContinuationPasses = 16;
    /// <summary>
    /// Profile paths are read from the registry once, on the first Redact call, and reused for
    /// every later call.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> KnownProfilePaths = new(CollectKnownProfilePaths);

    /// <summary>
    /// Sections are appended in a fixed order, and the finished text, including user-typed
    /// description and steps, goes through Redact as a whole.
    /// </summary>
    public static string BuildReport(
        string description,
        string reproductionSteps,
        string applicationVersion,
        SupportEnvironmentSnapshot environment,
        string recentLogs,
        DateTimeOffset generatedAt)
    {
        var builder = new StringBuilder();
        builder.AppendLine(EmailSubject);
        builder.AppendLine($"Generated: {generatedAt:yyyy-MM-dd HH:mm:ss zzz}");
        builder.AppendLine();
        builder.AppendLine("DESCRIPTION");
        builder.AppendLine(NormalizeUserText(description, "No description provided."));
        builder.AppendLine();
        builder.AppendLine("REPRODUCTION STEPS");
        builder.AppendLine(NormalizeUserText(reproductionSteps, "No reproduction steps provided."));
        builder.AppendLine();
        builder.AppendLine("APPLICATION");
        builder.AppendLine($"WinOneShot version: {NormalizeValue(applicationVersion)}");
        builder.AppendLine("Install/update channel: Unknown");
        builder.AppendLine();
        builder.AppendLine("SYSTEM ENVIRONMENT");
        builder.AppendLine($"Windows: {NormalizeValue(environment.Windows)}");
        builder.AppendLine($"Edition: {NormalizeValue(environment.Edition)}");
        builder.AppendLine($"Architecture: {NormalizeValue(environment.Architecture)}");
        builder.AppendLine($"Processor: {NormalizeValue(environment.Processor)}");
        builder.AppendLine($"Installed memory: {NormalizeValue(environment.Memory)}");
        builder.AppendLine($".NET runtime: {NormalizeValue(environment.DotNetRuntime)}");
        builder.AppendLine($"App UI culture: {NormalizeValue(environment.UiCulture)}");
        builder.AppendLine();
        builder.AppendLine("RECENT WINONESHOT LOGS");
        // Trailing whitespace is cut so the report does not end with the blank line ReadRecentLogs
        // leaves after its last file.
        builder.AppendLine(string.IsNullOrWhiteSpace(recentLogs) ? "No WinOneShot log entries were available." : recentLogs.TrimEnd());

        return Redact(builder.ToString());
    }

    /// <summary>
    /// The body holds only a notice; the report text itself never enters the URI, and the notice
    /// tells the user whether it is on the clipboard.
    /// </summary>
    public static Uri CreateFallbackEmailUri(bool reportCopied)
    {
        var extraNotice = reportCopied
            ? "The full WinOneShot diagnostic report was copied to the clipboard. Paste it into this message before sending."
            : "WinOneShot could not copy the diagnostic report. Return to the app and use Copy report or Save report, then attach or paste it before sending.";

        // Subject and body are percent-encoded with Uri.EscapeDataString so spaces and punctuation
        // survive inside the mailto query.
        return new Uri($"mailto:{Recipient}?subject={Uri.EscapeDataString(EmailSubject)}&body={Uri.EscapeDataString(extraNotice)}");
    }

    [SupportedOSPlatform("windows")]
    public static SupportEnvironmentSnapshot CollectEnvironment()
    {
        var version = Environment.OSVersion.Version;
        // Fallback built from Environment.OSVersion alone; it is kept if the registry key is
        // missing or any read below throws.
        var windows = WindowsVersionFormatter.Format(null, null, null, 0, version);
        var edition = "Unknown";

        try
        {
            // The 64-bit view is opened so a 32-bit process reads the native CurrentVersion key
            // rather than a redirected one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var currentVersion = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (currentVersion is not null)
            {
                var productName = currentVersion.GetValue("ProductName")?.ToString();
                // DisplayVersion is preferred and ReleaseId is used when it is absent; the build
                // number falls back from CurrentBuildNumber to CurrentBuild the same way.
                var displayVersion = currentVersion.GetValue("DisplayVersion")?.ToString()
                    ?? currentVersion.GetValue("ReleaseId")?.ToString();
                var currentBuild = currentVersion.GetValue("CurrentBuildNumber")?.ToString()
                    ?? currentVersion.GetValue("CurrentBuild")?.ToString();
                // UBR defaults to 0 when the value is missing; a value that cannot be converted
                // throws and leaves the OSVersion fallback in place.
                var updateBuildRevision = Convert.ToInt32(
                    currentVersion.GetValue("UBR", 0),
                    CultureInfo.InvariantCulture);
                windows = WindowsVersionFormatter.Format(
                    productName,
                    displayVersion,
                    currentBuild,
                    updateBuildRevision,
                    version);
                edition = currentVersion.GetValue("EditionID")?.ToString()?.Trim() ?? "Unknown";
            }
        }
        catch
        {
        }

        var (processor, memory) = CollectHardwareSummary();

        var processArchitecture = RuntimeInformation.ProcessArchitecture;
        var osArchitecture = RuntimeInformation.OSArchitecture;
        // A single value when process and OS match; otherwise both are shown, e.g. an x64 process
        // on Arm64 gives "OS Arm64; process X64".
        var architecture = osArchitecture == processArchitecture
            ? osArchitecture.ToString()
            : $"OS {osArchitecture}; process {processArchitecture}";

        return new SupportEnvironmentSnapshot(
            windows,
            edition,
            architecture,
            processor,
            memory,
            RuntimeInformation.FrameworkDescription,
            CultureInfo.CurrentUICulture.Name);
    }

    /// <summary>
    /// Uses an empty snapshot marked complete, so no file has a checkpoint and each is read only
    /// from its tail.
    /// </summary>
    public static string ReadRecentLogs(string logDirectory, DateTimeOffset modifiedSince)
        => ReadRecentLogs(
            logDirectory,
            modifiedSince,
            new SupportLogCheckpointSnapshot(
                new Dictionary<string, SupportLogCheckpoint>(),
                IsComplete: true));

    /// <summary>
    /// Reads up to eight matching logs newest first, each through ReadFileTail, and joins them
    /// under per-file headers within MaximumLogCharacters.
    /// </summary>
    public static string ReadRecentLogs(
        string logDirectory,
        DateTimeOffset modifiedSince,
        SupportLogCheckpointSnapshot startSnapshot,
        string? fileNameToken = null)
    {
        // An incomplete snapshot means checkpoint capture failed, and no log text is returned
        // rather than text whose start point is unknown.
        if (!startSnapshot.IsComplete || !Directory.Exists(logDirectory))
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        IEnumerable<FileInfo> files;
        try
        {
            // ToArray runs the enumeration inside the try, so directory errors raised while
            // listing are caught here and give an empty result.
            files = new DirectoryInfo(logDirectory)
                .EnumerateFiles("*.log", SearchOption.TopDirectoryOnly)
                .Where(file => file.LastWriteTimeUtc >= modifiedSince.UtcDateTime)
                .Where(file => string.IsNullOrEmpty(fileNameToken) ||
                    file.Name.Contains(fileNameToken, StringComparison.Ordinal))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Take(MaximumLogFiles)
                .ToArray();
        }
        catch
        {
            return string.Empty;
        }

        foreach (var file in files)
        {
            if (builder.Length >= MaximumLogCharacters)
            {
                break;
            }

            try
            {
                // The lookup is by file name only; a file with no entry gets a null checkpoint and
                // is read from its tail.
                startSnapshot.Checkpoints.TryGetValue(file.Name, out var checkpoint);
                var content = ReadFileTail(file.FullName, MaximumCharactersPerLog, checkpoint);
                if (content.Length == 0)
                {
                    continue;
                }

                var header = $"--- {file.Name} (recent entries) ---{Environment.NewLine}";
                var trimmedContent = content.TrimEnd();
                // Each header and its trailing newline count against the budget before content,
                // e.g. 30,000 used, a 40-char header and a 2-char newline leave 2,726 characters
                // for content.
                var remaining = MaximumLogCharacters - builder.Length;
                if (remaining <= header.Length + Environment.NewLine.Length)
                {
                    // Stops when not even the header and newline fit, so the section never grows
                    // past the budget.
                    break;
                }

                var allowed = remaining - header.Length - Environment.NewLine.Length;
                if (trimmedContent.Length > allowed)
                {
                    // Keeps the newest whole lines within the space left, dropping older lines
                    // from the front.
                    trimmedContent = KeepNewestCompleteLines(trimmedContent, allowed);
                }

                builder.Append(header);
                builder.Append(trimmedContent);
                builder.AppendLine();
            }
            catch
            {
            }
        }

        return Redact(builder.ToString());
    }

    /// <summary>
    /// The snapshot is meant to be taken before the period whose log output ReadRecentLogs should
    /// later return; keys are file names, compared case-insensitively.
    /// </summary>
    public static SupportLogCheckpointSnapshot CaptureLogStartCheckpoints(
        string logDirectory,
        string? fileNameToken = null)
    {
        var checkpoints = new Dictionary<string, SupportLogCheckpoint>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(logDirectory))
        {
            return new SupportLogCheckpointSnapshot(checkpoints, IsComplete: true);
        }

        try
        {
            var logFiles = new DirectoryInfo(logDirectory)
                .EnumerateFiles("*.log", SearchOption.TopDirectoryOnly)
                .Where(file => string.IsNullOrEmpty(fileNameToken) ||
                    file.Name.Contains(fileNameToken, StringComparison.Ordinal));

            foreach (var logFile in logFiles)
            {
                // ReadWrite and Delete sharing let the file be opened while another writer still
                // holds it open or it is being removed.
                using var stream = new FileStream(
                    logFile.FullName,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // The length is read once and used for both the fingerprint and the line-boundary
                // check, so both describe the same prefix even if the file grows meanwhile.
                var capturedLength = stream.Length;
                checkpoints[logFile.Name] = new SupportLogCheckpoint(
                    capturedLength,
                    CreateLogFingerprint(stream, capturedLength),
                    EndsAtLineBoundary(stream, capturedLength));
            }
        }
        catch
        {
            // Any failure marks the snapshot incomplete; ReadRecentLogs then returns nothing even
            // though some checkpoints were recorded.
            return new SupportLogCheckpointSnapshot(checkpoints, IsComplete: false);
        }

        return new SupportLogCheckpointSnapshot(checkpoints, IsComplete: true);
    }

    /// <summary>
    /// Deletes *.session-*.log files last written before cutoffUtc, keeping those whose name
    /// carries a process id that isRunning reports as live.
    /// </summary>
    public static void DeleteExpiredSessionLogs(
        string logDirectory,
        DateTime cutoffUtc,
        Func<int, bool> isProcessRunning)
    {
        try
        {
            if (!Directory.Exists(logDirectory))
            {
                return;
            }

            foreach (var file in new DirectoryInfo(logDirectory)
                .EnumerateFiles("*.session-*.log", SearchOption.TopDirectoryOnly)
                .Where(file => file.LastWriteTimeUtc < cutoffUtc))
            {
                // A name with no parsable id is treated as belonging to no running process, so the
                // file is deleted once it is older than the cutoff.
                if (TryGetSessionProcessId(file.Name, out var processId) && isProcessRunning(processId))
                {
                    continue;
                }

                // Each deletion has its own try so one locked or removed file does not stop the
                // rest.
                try
                {
                    file.Delete();
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Parses the digits between ".session-" and the next hyphen, e.g. "app.session-1234-x.log"
    /// gives 1234; "app.session-1234.log" has no following hyphen and fails.
    /// </summary>
    private static bool TryGetSessionProcessId(string fileName, out int processId)
    {
        processId = 0;
        const string marker = ".session-";
        var markerIndex = fileName.IndexOf(marker, StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            return false;
        }

        var processIdStart = markerIndex + marker.Length;
        var processIdEnd = fileName.IndexOf('-', processIdStart);
        // Requires at least one character between the marker and the hyphen, then lets
        // int.TryParse reject non-numeric or overflowing text.
        return processIdEnd > processIdStart &&
            int.TryParse(fileName.AsSpan(processIdStart, processIdEnd - processIdStart), out processId);
    }

    public static string Redact(string text)
        => Redact(text, KnownProfilePaths.Value);

    /// <summary>
    /// The order matters: exact known profile paths run before the generic Users pattern so the
    /// longest real path is cut first, and that pattern skips text already marked [REDACTED].
    /// </summary>
    internal static string Redact(string text, IEnumerable<string> knownProfilePaths)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var redacted = RedactKnownProfilePaths(text, knownProfilePaths);
        // Keeps the drive letter and the first separator spelling, so "D:/Users/some name/docs"
        // becomes "D:/Users/[REDACTED]/docs".
        redacted = UserProfilePathRegex().Replace(redacted, match =>
        {
            var drive = match.Groups["drive"].Value;
            var separator = match.Groups["separator"].Value;
            return $"{drive}:{separator}Users{separator}[REDACTED]";
        });
        redacted = UriUserInfoRegex().Replace(redacted, "${scheme}[REDACTED]@");
        redacted = EmailAddressRegex().Replace(redacted, "[REDACTED EMAIL]");
        // The lambda checks match.Index against the string being replaced, which is still the
        // value of redacted until Replace returns, so the index and text agree.
        redacted = IpAddressRegex().Replace(redacted, match =>
            !HasVersionContext(redacted, match.Index) && IPAddress.TryParse(match.Value, out _)
                ? "[REDACTED IP]"
                : match.Value);
        redacted = IpV6CandidateRegex().Replace(redacted, match =>
        {
            var candidate = match.Value.Trim('[', ']');
            // A candidate must contain a hex digit and parse as an address, so a bare "::" or
            // colon-separated text that does not parse stays as it is.
            return candidate.Any(Uri.IsHexDigit) && IPAddress.TryParse(candidate, out _)
                ? "[REDACTED IP]"
                : match.Value;
        });
        redacted = SidRegex().Replace(redacted, "[REDACTED SID]");
        // Each pass can only extend a redaction by one line because matches in one Replace cannot
        // overlap; a new pass sees the line just marked and can continue to the next.
        for (var pass = 0; pass < MaximumSidContinuationPasses; pass++)
        {
            // E.g. a line holding [REDACTED SID] followed by "[INFO] -1001-512" becomes "[INFO]
            // [REDACTED SID]", keeping the bracketed prefix.
            var continued = SidContinuationRegex().Replace(redacted, "${sid}${newline}${prefix}[REDACTED SID]");
            if (continued == redacted)
            {
                break;
            }

            redacted = continued;
        }
        // Group 1 keeps the word "Bearer" and its spacing; only the token characters that follow
        // are replaced.
        redacted = BearerTokenRegex().Replace(redacted, "$1[REDACTED]");
        // Authorization and cookie headers run first so their whole value goes, before the
        // narrower secret and identity patterns see it.
        redacted = RedactAssignments(redacted, AuthorizationAssignmentRegex());
        redacted = RedactAssignments(redacted, CommandLineSecretRegex());
        redacted = RedactAssignments(redacted, SecretAssignmentRegex());
        redacted = RedactAssignments(redacted, IdentityAssignmentRegex());
        // Blanks the text of <S N="...">value</S> elements whose N names a credential or identity
        // field, keeping the element and its attribute.
        redacted = XmlSensitiveValueRegex().Replace(redacted, "${prefix}[REDACTED]${suffix}");
        // Blanks element text whose tag, with an optional namespace prefix, names a secret or
        // identity field, e.g. <Password>x</Password>; the closing tag must repeat the same name.
        return XmlSensitiveElementRegex().Replace(redacted, "${prefix}[REDACTED]${suffix}");
    }

    /// <summary>
    /// Paths are trimmed of trailing separators, de-duplicated and applied longest first, so a
    /// longer path is replaced before any shorter path that is its prefix.
    /// </summary>
    private static string RedactKnownProfilePaths(string text, IEnumerable<string> knownProfilePaths)
    {
        var redacted = text;
        var profilePaths = knownProfilePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.TrimEnd('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(path => path.Length);

        foreach (var profilePath in profilePaths)
        {
            // Entries with no separator are skipped, since the replacement keeps everything up to
            // the last separator and needs one.
            if (Math.Max(profilePath.LastIndexOf('\\'), profilePath.LastIndexOf('/')) < 0)
            {
                continue;
            }

            // The lookahead demands a boundary after the path, so a profile ending "\al" does not
            // match inside "\alex"; sentence punctuation counts only before whitespace or the end.
            var pattern = CreateFlexiblePathPattern(profilePath) +
                @"(?=[\\/]|[\s,;:)\]}""']|[.!?](?=\s|$)|$)";
            redacted = Regex.Replace(
                redacted,
                pattern,
                match =>
                {
                    // Only the final segment is replaced, e.g. "C:\\Users\\name" becomes
                    // "C:\\Users\\[REDACTED]" with the match's own separators kept.
                    var separatorIndex = Math.Max(match.Value.LastIndexOf('\\'), match.Value.LastIndexOf('/'));
                    return match.Value[..(separatorIndex + 1)] + "[REDACTED]";
                },
                RegexOptions.IgnoreCase,
                TimeSpan.FromSeconds(1));
        }

        return redacted;
    }

    /// <summary>
    /// Turns each run of slashes into a group accepting one backslash, a doubled backslash or a
    /// forward slash, and escapes the text between, so "C:\Users\x" also matches "C:\\Users\\x" and
    /// "C:/Users/x".
    /// </summary>
    private static string CreateFlexiblePathPattern(string path)
    {
        var pattern = new StringBuilder();
        for (var index = 0; index < path.Length;)
        {
            if (path[index] is '\\' or '/')
            {
                while (index < path.Length && path[index] is '\\' or '/')
                {
                    index++;
                }

                pattern.Append(@"(?:\\{1,2}|/)");
                continue;
            }

            var segmentStart = index;
            while (index < path.Length && path[index] is not ('\\' or '/'))
            {
                index++;
            }

            pattern.Append(Regex.Escape(path[segmentStart..index]));
        }

        return pattern.ToString();
    }

    /// <summary>
    /// Gathers the current profile folder and every ProfileImagePath under ProfileList; on other
    /// platforms the list is empty.
    /// </summary>
    private static IReadOnlyList<string> CollectKnownProfilePaths()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows())
        {
            return paths.ToArray();
        }

        try
        {
            var currentProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(currentProfile))
            {
                paths.Add(currentProfile);
            }

            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var profileList = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (profileList is not null)
            {
                foreach (var subKeyName in profileList.GetSubKeyNames())
                {
                    using var profileKey = profileList.OpenSubKey(subKeyName);
                    var profilePath = profileKey?.GetValue("ProfileImagePath")?.ToString();
                    if (!string.IsNullOrWhiteSpace(profilePath))
                    {
                        // Registry values may hold variables such as %SystemDrive%, so they are
                        // expanded to the form that appears in logs.
                        paths.Add(Environment.ExpandEnvironmentVariables(profilePath));
                    }
                }
            }
        }
        catch
        {
        }

        // Each path is also emitted with doubled backslashes and with forward slashes, as it would
        // appear escaped in JSON or written in URL style.
        return paths
            .SelectMany(path => new[]
            {
                path,
                path.Replace(@"\", @"\\", StringComparison.Ordinal),
                path.Replace(@"\", "/", StringComparison.Ordinal)
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool HasVersionContext(string text, int matchIndex)
    {
        var contextStart = Math.Max(0, matchIndex - 32);
        return VersionContextRegex().IsMatch(text[contextStart..matchIndex]);
    }

    /// <summary>
    /// Keeps key, key quote and separator and replaces the value, preserving matching outer quotes,
    /// e.g. password="abc" gives password="[REDACTED]" and token: abc gives token: [REDACTED].
    /// </summary>
    private static string RedactAssignments(string text, Regex assignmentRegex)
        => assignmentRegex.Replace(text, match =>
        {
            var value = match.Groups["value"].Value;
            var quote = value.Length >= 2 && (value[0] is '"' or '\'') && value[^1] == value[0]
                ? value[0].ToString()
                : string.Empty;
            return match.Groups["key"].Value +
                match.Groups["keyQuote"].Value +
                match.Groups["separator"].Value +
                quote + "[REDACTED]" + quote;
        });

    [GeneratedRegex(@"(?i)(?<drive>[A-Z]):(?<separator>\\{1,2}|/)Users(?:\\{1,2}|/)(?!\[REDACTED\])(?:(?:(?![A-Z]:(?:\\{1,2}|/))[^\\/\r\n""])+(?=[\\/])|(?:(?![A-Z]:(?:\\{1,2}|/))[^\\/\r\n""])+?(?=(?:[.!?](?:\s|$)|[,;](?:\s|$)|[""')\]](?:\s|[,;.!?]|$)|\r?\n|$))|[^\\/\s\r\n""]+)")]
    private static partial Regex UserProfilePathRegex();

    [GeneratedRegex(@"(?i)(?<scheme>\b[A-Z][A-Z0-9+.-]*://)[^/@\s]+@")]
    private static partial Regex UriUserInfoRegex();

    [GeneratedRegex(@"(?i)(?<![\p{L}\p{N}.!#$%&'*+/=?^_`{|}~-])(?:""(?:\\.|[^""\\\r\n])*""|[\p{L}\p{N}.!#$%&'*+/=?^_`{|}~-]+)@(?:\[[^\]\s\r\n]+\]|[\p{L}\p{N}](?:[\p{L}\p{N}\-]{0,61}[\p{L}\p{N}])?(?:\.[\p{L}\p{N}](?:[\p{L}\p{N}\-]{0,61}[\p{L}\p{N}])?)*)(?![\p{L}\p{N}\-])")]
    private static partial Regex EmailAddressRegex();

    /// <summary>
    /// Look-arounds exclude neighbouring digits and dots, so a dotted run like 1.2.3.4.5 is not
    /// partly matched.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.])(?:\d{1,3}\.){3}\d{1,3}(?![\d.])")]
    private static partial Regex IpAddressRegex();

    [GeneratedRegex(@"(?i)(?:version|build)\s*[:=]\s*[""']?$")]
    private static partial Regex VersionContextRegex();

    [GeneratedRegex(@"(?<![0-9A-Fa-f:])\[?(?:[0-9A-Fa-f]{0,4}:){2,7}[0-9A-Fa-f]{0,4}\]?(?![0-9A-Fa-f:])")]
    private static partial Regex IpV6CandidateRegex();

    [GeneratedRegex(@"\bS-1-(?:\d+|0x[0-9A-F]+)(?:-\d+){1,15}\b", RegexOptions.IgnoreCase)]
    private static partial Regex SidRegex();

    /// <summary>
    /// Matches a line of bracketed prefixes then only digits and hyphens, taken as the wrapped rest
    /// of a SID on the line above.
    /// </summary>
    [GeneratedRegex(@"(?m)(?<sid>\[REDACTED SID\][^\r\n]*)(?<newline>\r\n|\r|\n)(?<prefix>(?:\[[^\]\r\n]+\]\s*){1,3})-?\d+(?:-\d+){1,}\s*$")]
    private static partial Regex SidContinuationRegex();

    [GeneratedRegex(@"(?i)(\bBearer\s+)[A-Za-z0-9._~+/=-]+")]
    private static partial Regex BearerTokenRegex();

    [GeneratedRegex(
        @"(?i)(?<key>\b(?:authorization|proxy-authorization|cookie|set-cookie)\b)(?<keyQuote>[""']?)(?<separator>\s*[:=]\s*)(?<value>""(?:\\.|`.|[^""\\`\r\n])*""|'(?:''|\\.|[^'\\\r\n])*'|[^\r\n]+)")]
    private static partial Regex AuthorizationAssignmentRegex();

    /// <summary>
    /// Matches options like "--api-key value" or "/password value"; the value stops before the next
    /// whitespace-led option, and keyQuote is empty so RedactAssignments can treat it like the
    /// other patterns.
    /// </summary>
    [GeneratedRegex(
        @"(?i)(?<key>(?<!\S)(?:--?|/)(?:[A-Z0-9]+[_-])*[A-Z0-9]*(?:password|passwd|pwd|token|secret|api[_-]?key|account[_-]?key|access[_-]?key|shared[_-]?access[_-]?signature|sas(?:[_-]?token)?|sig|user(?:[_-]?(?:name|id))?|uid|computer(?:[_-]?name)?|machine(?:[_-]?name)?|host[_-]?name|identity|unique[_-]?id|device[_-]?id|serial(?:[_-]?number)?)\b)(?<keyQuote>)(?<separator>\s+)(?<value>""(?:\\.|`.|[^""\\`\r\n])*""|'(?:''|\\.|[^'\\\r\n])*'|(?:(?!(?:\s+(?:--?|/)[A-Z0-9]))[^\r\n])+)")]
    private static partial Regex CommandLineSecretRegex();

    /// <summary>
    /// An unquoted value ends before the next "name=" or "name:" pair introduced by whitespace or ,
    /// ; ? &amp;, e.g. in "token=abc&amp;user=x" only "abc" is replaced.
    /// </summary>
    [GeneratedRegex(
        @"(?i)(?<key>\b(?:[A-Z0-9]+[_-])*[A-Z0-9]*(?:password|passwd|pwd|token|secret|api[_-]?key|account[_-]?key|access[_-]?key|shared[_-]?access[_-]?signature|sas(?:[_-]?token)?|sig)\b)(?<keyQuote>[""']?)(?<separator>\s*[:=]\s*)(?<value>""(?:\\.|`.|[^""\\`\r\n])*""|'(?:''|\\.|[^'\\\r\n])*'|(?:(?!(?:(?:\s+|[,;?&]\s*)[""']?[A-Z_][A-Z0-9_.-]*[""']?\s*[:=]))[^\r\n])+)")]
    private static partial Regex SecretAssignmentRegex();

    /// <summary>
    /// Same shape as the secret pattern for identity keys, also allowing a space in keys like "user
    /// name"; the value stops only at whitespace, comma or semicolon before the next pair.
    /// </summary>
    [GeneratedRegex(
        @"(?i)(?<key>\b(?:[A-Z0-9]+[_-])*[A-Z0-9]*(?:user(?:[_\s-]?(?:name|id))?|uid|computer(?:[_-]?name)?|machine(?:[_-]?name)?|host[_-]?name|identity|unique[_-]?id|device[_-]?id|serial(?:[_-]?number)?)\b)(?<keyQuote>[""']?)(?<separator>\s*[:=]\s*)(?<value>""(?:\\.|`.|[^""\\`\r\n])*""|'(?:''|\\.|[^'\\\r\n])*'|(?:(?!(?:(?:\s+|[,;]\s*)[""']?[A-Z_][A-Z0-9_.-]*[""']?\s*[:=]))[^\r\n])+)")]
    private static partial Regex IdentityAssignmentRegex();

    [GeneratedRegex(
        @"(?i)(?<prefix><S\s+N=(?<quote>[""'])(?:(?:[A-Z0-9]+[_-])*[A-Z0-9]*(?:User(?:[_\s-]?(?:Name|Id))?|Uid|Computer(?:[_-]?Name)?|Machine(?:[_-]?Name)?|Host[_-]?Name|Identity|Unique[_-]?Id|Device[_-]?Id|Serial(?:[_-]?Number)?)|Authorization|Proxy-?Authorization|(?:[A-Z0-9]+[_-])*[A-Z0-9]*(?:Password|Passwd|Pwd|Token|Secret|Api[_-]?Key|Account[_-]?Key|Access[_-]?Key|Shared[_-]?Access[_-]?Signature|Sas(?:[_-]?Token)?|Sig))\k<quote>>)[^<\r\n]*(?<suffix></S>)")]
    private static partial Regex XmlSensitiveValueRegex();

    [GeneratedRegex(
        @"(?i)(?<prefix><(?<tag>(?:[A-Z_][A-Z0-9_.-]*:)?(?:[A-Z0-9]+[_-])*[A-Z0-9]*(?:User(?:[_-]?(?:Name|Id))?|Uid|Computer(?:[_-]?Name)?|Machine(?:[_-]?Name)?|Host[_-]?Name|Identity|Unique[_-]?Id|Device[_-]?Id|Serial(?:[_-]?Number)?|Password|Passwd|Pwd|Token|Secret|Api[_-]?Key|Account[_-]?Key|Access[_-]?Key|Shared[_-]?Access[_-]?Signature|Sas(?:[_-]?Token)?|Sig))\b[^>]*>)[^<\r\n]*(?<suffix></\k<tag>\s*>)")]
    private static partial Regex XmlSensitiveElementRegex();

    [SupportedOSPlatform("windows")]
    private static (string Processor, string Memory) CollectHardwareSummary()
        => CollectHardwareSummary(ReadFirstHardwareValue);

    /// <summary>
    /// Takes the reader as a delegate, and the private overload passes the WMI-backed one; each
    /// field keeps "Unknown" unless its own query succeeds.
    /// </summary>
    internal static (string Processor, string Memory) CollectHardwareSummary(
        Func<string, string, object?> readFirstValue)
    {
        var processor = "Unknown";
        var memory = "Unknown";
        try
        {
            // Processor and memory sit in separate try blocks, so a failed processor query does
            // not lose the memory value.
            processor = readFirstValue("SELECT Name FROM Win32_Processor", "Name")?.ToString()?.Trim() ?? "Unknown";
            if (string.IsNullOrWhiteSpace(processor))
            {
                processor = "Unknown";
            }
        }
        catch
        {
        }

        try
        {
            // A missing value becomes 0 and leaves memory as "Unknown"; non-numeric text throws
            // and is swallowed the same way.
            var totalBytes = Convert.ToUInt64(
                readFirstValue("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "TotalPhysicalMemory") ?? 0,
                CultureInfo.InvariantCulture);
            if (totalBytes > 0)
            {
                // Bytes are divided by 2^30 and shown with up to two decimals in the current
                // culture, e.g. 17,179,869,184 gives "16 GB".
                memory = $"{totalBytes / 1_073_741_824d:0.##} GB";
            }
        }
        catch
        {
        }

        return (processor, memory);
    }

    [SupportedOSPlatform("windows")]
    private static object? ReadFirstHardwareValue(string query, string propertyName)
    {
        using var searcher = CreateHardwareSearcher(query);
        using var objects = searcher.Get();
        return objects.Cast<ManagementBaseObject>()
            .Select(item => item[propertyName])
            .FirstOrDefault(value => value is not null);
    }

    [SupportedOSPlatform("windows")]
    internal static ManagementObjectSearcher CreateHardwareSearcher(string query)
    {
        var searcher = new ManagementObjectSearcher(query);
        searcher.Options.Timeout = HardwareQueryTimeout;
        return searcher;
    }

    /// <summary>
    /// Reads at most maximumBytes from the end, resuming after a checkpoint when the file's first
    /// checkpoint.Length bytes still fingerprint the same, and trims to whole lines.
    /// </summary>
    private static string ReadFileTail(string path, int maximumCharacters, SupportLogCheckpoint? checkpoint = null)
    {
        // Four bytes per character bounds the encoded size of the wanted characters; 8,192
        // characters allow 32,768 bytes, computed as a checked long.
        var maximumBytes = checked(maximumCharacters * 4L);
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // True only when the file is at least as long as at capture and its old prefix hashes the
        // same, i.e. the same file has grown; a shorter or rewritten file falls back to the tail.
        var rotatedLogValidationStart = checkpoint is not null &&
            stream.Length >= checkpoint.Length &&
            string.Equals(
                CreateLogFingerprint(stream, checkpoint.Length),
                checkpoint.Fingerprint,
                StringComparison.Ordinal);
        var validationStart = rotatedLogValidationStart ? checkpoint!.Length : 0;
        // E.g. checkpoint 10,000 and file 50,000 start at max(10,000, 17,232) = 17,232; a
        // 20,000-byte file starts at 10,000.
        var start = Math.Max(validationStart, stream.Length - maximumBytes);
        stream.Seek(start, SeekOrigin.Begin);
        using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true);
        var tail = reader.ReadToEnd();
        // Starting beyond the validated point lands inside a line, so the partial first line is
        // dropped.
        var startsMidLine = start > validationStart;
        // Starting exactly at a checkpoint that did not end on a newline means the capture split a
        // line, and that line's remainder is dropped too.
        var resumesMidLine = rotatedLogValidationStart &&
            validationStart > 0 &&
            !checkpoint!.EndsAtLineBoundary;
        if (startsMidLine || resumesMidLine)
        {
            var firstNewlineIndex = tail.IndexOf('\n', StringComparison.Ordinal);
            // Text with no newline at all is one partial line, so nothing is returned.
            tail = firstNewlineIndex < 0
                ? string.Empty
                : tail[(firstNewlineIndex + 1)..];
        }

        return tail.Length <= maximumCharacters
            ? tail
            : KeepNewestCompleteLines(tail, maximumCharacters);
    }

    /// <summary>
    /// Hashes the first up to 2,048 bytes and the last up to 2,048 bytes of the first
    /// capturedLength bytes; a 3,000-byte prefix is hashed whole, as 2,048 plus 952.
    /// </summary>
    private static string CreateLogFingerprint(FileStream stream, long capturedLength)
    {
        var firstByteCount = (int)Math.Min(capturedLength, 2_048);
        var lastByteCount = (int)Math.Min(Math.Max(0, capturedLength - firstByteCount), 2_048);
        var buffer = new byte[firstByteCount + lastByteCount];

        stream.Seek(0, SeekOrigin.Begin);
        // ReadExactly throws if the stream is shorter than capturedLength, so callers only pass a
        // length the stream is known to reach.
        stream.ReadExactly(buffer.AsSpan(0, firstByteCount));
        if (lastByteCount > 0)
        {
            stream.Seek(capturedLength - lastByteCount, SeekOrigin.Begin);
            stream.ReadExactly(buffer.AsSpan(firstByteCount, lastByteCount));
        }

        return Convert.ToHexString(SHA256.HashData(buffer));
    }

    /// <summary>
    /// An empty prefix counts as ending on a boundary; otherwise the last byte must be a line feed
    /// or carriage return.
    /// </summary>
    private static bool EndsAtLineBoundary(FileStream stream, long capturedLength)
    {
        if (capturedLength == 0)
        {
            return true;
        }

        stream.Seek(capturedLength - 1, SeekOrigin.Begin);
        var lastCharacter = stream.ReadByte();
        return lastCharacter is '\n' or '\r';
    }

    /// <summary>
    /// Keeps the last maximumCharacters characters, dropping a leading partial line; e.g.
    /// "aaa\nbbbb\ncc" with 6 gives "cc".
    /// </summary>
    private static string KeepNewestCompleteLines(string text, int maximumCharacters)
    {
        if (text.Length <= maximumCharacters)
        {
            return text;
        }

        var selectionStart = text.Length - maximumCharacters;
        var selected = text[selectionStart..];
        // The character before the cut decides whether the selection already starts a line.
        if (text[selectionStart - 1] == '\n')
        {
            return selected;
        }

        if (text[selectionStart - 1] == '\r')
        {
            // A cut between a carriage return and its line feed leaves a stray "\n" at the front,
            // which is removed.
            return selected.StartsWith('\n') ? selected[1..] : selected;
        }

        var firstNewlineIndex = selected.IndexOf('\n', StringComparison.Ordinal);
        // A selection without any newline is all one partial line and yields an empty string.
        return firstNewlineIndex < 0 ? string.Empty : selected[(firstNewlineIndex + 1)..];
    }

    /// <summary>
    /// Trims user text and substitutes the fallback sentence when nothing remains.
    /// </summary>
    private static string NormalizeUserText(string value, string fallback)
    {
        var trimmed = value.Trim();
        return trimmed.Length == 0 ? fallback : trimmed;
    }

    /// <summary>
    /// Trims a value and uses "Unknown" when nothing remains, so every environment line has a
    /// value.
    /// </summary>
    private static string NormalizeValue(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length == 0 ? "Unknown" : trimmed;
    }
}
