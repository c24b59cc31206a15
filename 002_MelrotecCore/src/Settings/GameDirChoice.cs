using System.IO;
using Melrotec.Core.Game;

namespace Melrotec.Core.Settings;

/// <summary>
/// Validates the chosen game root: the launcher only writes beneath a <c>Melrotec</c> directory under it,
/// so a mis-picked folder costs a wasted download, never data.
/// </summary>
public static class GameDirChoice
{
    /// <summary>
    /// User-facing messages, one per reason a folder is refused.
    /// </summary>
    public const string TextNotChosen = "Папка не выбрана";
    public const string TextNonAscii = "Путь только латиницей: буквы, цифры, пробел и знаки _ . - "
                                     + "(русские буквы и = ; ! # % ломают запуск игры) — выбери, например, D:\\Melrotec";
    public const string TextLink = "Эта папка — ссылка на другую или облачная (OneDrive) — выбери обычную папку на диске, например D:\\Melrotec";
    public const string TextNetwork = "Сетевые папки не подходят — выбери папку на своём диске, например D:\\Melrotec";
    public const string TextTooLong = "Слишком длинный путь — выбери папку поближе к корню диска, например D:\\Melrotec";
    public const string TextInsideLauncher = "Это папка самого лаунчера — при обновлении её стирают. Выбери другую, например D:\\Melrotec";
    public const string TextNotAbsolute = "Нужен полный путь к папке на диске, например D:\\Melrotec";
    public const string GameFolderName = "Melrotec";
    /// <summary>Leaves room under Windows MAX_PATH for the game's deepest files.</summary>
    public const int MaxRootLength = 100;

    /// <remarks>
    /// Default root = <c>%LOCALAPPDATA%\Melrotec</c>.
    /// </remarks>
    public static string DefaultLauncherHome() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), GameFolderName);

    public static GameDirVerdict Validate(string picked, string launcherHome)
    {
        if (string.IsNullOrWhiteSpace(picked)) return Bad(TextNotChosen);
        // Network (UNC) paths are refused.
        if (picked.StartsWith(@"\\", StringComparison.Ordinal) || picked.StartsWith("//", StringComparison.Ordinal))
            return Bad(TextNetwork);
        if (!Path.IsPathFullyQualified(picked)) return Bad(TextNotAbsolute);

        string root;
        // GetFullPath keeps a trailing slash; trimming it lets D:\Melrotec\ fold onto D:\Melrotec.
        try { root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(picked)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Bad(TextNotAbsolute);
        }

        // The user names the root; the game lives in a Melrotec folder beneath it.
        string final = string.Equals(Path.GetFileName(root), GameFolderName, StringComparison.OrdinalIgnoreCase)
            ? root
            : Path.Combine(root, GameFolderName);

        if (!GameLayout.IsAsciiPath(final) || !SafeChars(final)) return Bad(TextNonAscii);

        // Checked both ways: the game root inside the launcher, and the launcher inside the game
        // root.
        if (InsideOrEqual(launcherHome, final) || InsideOrEqual(final, launcherHome))
            return Bad(TextInsideLauncher);
        // Measured after Melrotec is appended, so D:\ plus a 90-character folder fails even though
        // the pick itself was shorter.
        if (final.Length > MaxRootLength) return Bad(TextTooLong);
        // Runs last because it touches the disk; cheaper string checks reject first.
        if (HasReparseOnTheWay(final)) return Bad(TextLink);

        return new GameDirVerdict(final, null);
    }

    /// <summary>
    /// Allow list, not a deny list: after the path root only ASCII letters, digits, space, <c>-</c>, <c>.</c>,
    /// <c>_</c> and directory separators pass.
    /// </summary>
    public static bool SafeChars(string root)
    {
        // The path root is skipped, so the colon and separator in "D:\" do not fail the allow
        // list.
        string rest = root[(Path.GetPathRoot(root)?.Length ?? 0)..];
        return rest.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or ' ' or '-' or '.' or '_'
            || c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Every existing ancestor, not only the last, is checked for a reparse point (on Windows).
    /// UNC root excluded by the caller.
    /// </summary>
    public static bool HasReparseOnTheWay(string root)
    {
        try
        {
            var dir = new DirectoryInfo(root);
            while (dir is not null)
            {
                if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0) return true;
                // Off Windows, only the final directory is checked.
                dir = OperatingSystem.IsWindows() ? dir.Parent : null;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
        // An access or IO failure during the walk counts as no reparse point.
        return false;
    }

    /// <returns>The confirmed root to start in, or <c>null</c> when the picker must run.</returns>
    public static string? ResolveStartRoot(LauncherSettings settings, string launcherHome)
    {
        if (settings.GameDir is null) return null;
        var v = Validate(settings.GameDir, launcherHome);
        // The saved value must match the validated root exactly, not just pass validation. A saved
        // parent folder, or one that now resolves differently, sends the user back to the picker.
        return v is { Ok: true, Root: { } r } && string.Equals(r, Path.TrimEndingDirectorySeparator(settings.GameDir), StringComparison.Ordinal) ? r : null;
    }

    private static bool InsideOrEqual(string dir, string path)
    {
        string d = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        string p = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // A separator is added to both sides so D:\Calve is not taken as a parent of D:\Melrotec.
        return string.Equals(d, p, StringComparison.OrdinalIgnoreCase)
               || (p + Path.DirectorySeparatorChar).StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static GameDirVerdict Bad(string text) => new(null, text);
}
