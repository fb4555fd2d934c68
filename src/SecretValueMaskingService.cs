/*
 * Supplies a compiled, case-insensitive regex that finds command-line switches naming credentials
 * or machine identities and captures the switch, separator and value as named groups.
 */
using System.Text.RegularExpressions;

namespace WinOneShot;

public static partial class SecretValueMaskingService
{
    /// <summary>
    /// An unquoted value may contain spaces and runs until a line break or until whitespace
    /// followed by another switch.
    /// </summary>
    [GeneratedRegex("(?i)(?<key>(?<!\\S)(?:--?|/)(?:[A-Z0-9]+[_-])*[A-Z0-9]*(?:password|passwd|pwd|token|secret|api[_-]?key|account[_-]?key|access[_-]?key|shared[_-]?access[_-]?signature|sas(?:[_-]?token)?|sig|user(?:[_-]?(?:name|id))?|uid|computer(?:[_-]?name)?|machine(?:[_-]?name)?|host[_-]?name|identity|unique[_-]?id|device[_-]?id|serial(?:[_-]?number)?)\\b)(?<keyQuote>)(?<separator>\\s+)(?<value>\"(?:\\\\.|`.|[^\"\\\\`\\r\\n])*\"|'(?:''|\\\\.|[^'\\\\\\r\\n])*'|(?:(?!(?:\\s+(?:--?|/)[A-Z0-9]))[^\\r\\n])+)")]
    internal static partial Regex CredentialArgumentRegex();
}
