using System.Text;

namespace WinOneShot;

/// <summary>
/// Makes the catalog files readable as JSON: the published tweaks.json and feature.json hold raw
/// line breaks inside string values (multi-line scripts), which JSON does not allow, and a file
/// may start with a byte-order mark.
/// </summary>
internal static class JsonTextNormalizer
{
    public static string Normalize(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var builder = new StringBuilder(text.Length);
        bool inString = false;
        bool escaped = false;
        foreach (char character in text.AsSpan().TrimStart('\uFEFF'))
        {
            if (!inString)
            {
                inString = character == '"';
                builder.Append(character);
                continue;
            }

            if (escaped)
            {
                escaped = false;
                builder.Append(character);
                continue;
            }

            switch (character)
            {
                case '\\':
                    escaped = true;
                    builder.Append(character);
                    break;
                case '"':
                    inString = false;
                    builder.Append(character);
                    break;
                case '\r':
                    builder.Append("\\r");
                    break;
                case '\n':
                    builder.Append("\\n");
                    break;
                case '\t':
                    builder.Append("\\t");
                    break;
                case < ' ':
                    builder.Append($"\\u{(int)character:x4}");
                    break;
                default:
                    builder.Append(character);
                    break;
            }
        }

        return builder.ToString();
    }
}
