using System.Globalization;
using System.Text;

namespace Melrotec.Core.Contract;

/// <summary>
/// A pack file from the server manifest.
/// </summary>
public sealed record ManifestFile(string Path, string Sha256, long Size, PackFileMode Mode);

/// <summary>
/// A tool from the server manifest. The file name comes from Id and Version.
/// </summary>
public sealed record ManifestTool(string Id, string Version, string Sha256, long Size)
{
    /// <summary>
    /// For Id "x" and Version "1.2" this gives "x-1.2.jar". Id and Version are used as given.
    /// </summary>
    public string FileName => $"{Id}-{Version}.jar";
}

/// <summary>
/// The typed value of a required key: an integer, a boolean or a string.
/// </summary>
public readonly record struct ManifestKeyValue(
    KeyValueKind Kind,
    long Integer,
    bool Boolean,
    string? Text)
{
    /// <summary>
    /// Only the field matching Kind is meaningful; the others hold defaults.
    /// </summary>
    public static ManifestKeyValue Of(long v) => new(KeyValueKind.Integer, v, false, null);
    public static ManifestKeyValue Of(bool v) => new(KeyValueKind.Boolean, 0, v, null);
    public static ManifestKeyValue Of(string v) => new(KeyValueKind.String, 0, false, v);

    /// <summary>
    /// The value as the manifest writes it, so an unknown key survives
    /// re-serialising. A string is escaped as in JSON (quotes, backslashes,
    /// control characters as \uXXXX).
    /// </summary>
    public string Render()
    {
        switch (Kind)
        {
            case KeyValueKind.Integer:
                return Integer.ToString(System.Globalization.CultureInfo.InvariantCulture);
            case KeyValueKind.Boolean:
                return Boolean ? "true" : "false";
            default:
                // Characters JSON writes through stay as they are, control
                // characters become escapes.
                var sb = new StringBuilder("\"");
                // A String value with null Text renders as an empty JSON string "".
                var text = Text ?? string.Empty;
                foreach (var ch in text)
                {
                    switch (ch)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        case '\b': sb.Append("\\b"); break;
                        case '\f': sb.Append("\\f"); break;
                        default:
                            // DEL (0x7f) is escaped as well, though JSON does not require it.
                            // Non-ASCII characters, including each half of a surrogate pair, are
                            // written unchanged.
                            if (ch < 0x20 || ch == 0x7f)
                                sb.Append("\\u" + ((int)ch)
                                    .ToString("X4", CultureInfo.InvariantCulture));
                            else
                                sb.Append(ch);
                            break;
                    }
                }
                return sb.Append('"').ToString();
        }
    }

    /// <summary>
    /// ToString is the rendered JSON value, so interpolating it writes quoted, escaped text for
    /// strings.
    /// </summary>
    public override string ToString() => Render();
}
