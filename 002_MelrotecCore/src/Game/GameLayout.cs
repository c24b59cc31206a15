using CmlLib.Core;
using Melrotec.Core.Settings;

namespace Melrotec.Core.Game;

/// <summary>
/// The folders of one game root: the instance (the game directory), tools, state, logs, the
/// launcher's own temp folder and the Java runtime, all beneath the root.
/// </summary>
public sealed class GameLayout
{
    public const string TextNotAscii = "Путь к папке игры не латиницей — выбери другую папку в настройках";
    public const string TextNotCreated = "Не получилось создать папку игры — выбери другую папку в настройках";

    public GameLayout(string root)
    {
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        Instance = Path.Combine(Root, "instance");
        Tools = Path.Combine(Root, "tools");
        State = Path.Combine(Root, "state");
        Logs = Path.Combine(Root, "logs");
        Tmp = Path.Combine(Root, "tmp");
        Runtime = Path.Combine(Root, "runtime");
        Natives = Path.Combine(Instance, "natives");
        ModsBak = Path.Combine(Instance, "mods.bak");
        AuthlibJar = Path.Combine(Tools, GamePins.AuthlibInjectorFile);
        MinecraftPath = new MinecraftPath(Instance) { Runtime = Runtime };
    }

    /// <summary>The chosen root, or the default launcher home when none was chosen.</summary>
    public static GameLayout ForThisMachine(string? chosenRoot) =>
        new(chosenRoot ?? GameDirChoice.DefaultLauncherHome());

    public string Root { get; }
    public string Instance { get; }
    public string Tools { get; }
    public string State { get; }
    public string Logs { get; }
    public string Tmp { get; }
    public string Runtime { get; }
    public string Natives { get; }
    public string ModsBak { get; }
    public string AuthlibJar { get; }
    public MinecraftPath MinecraftPath { get; }

    /// <summary>Creates the root folders; a non-ASCII root is not created at all.</summary>
    public LayoutState Ensure()
    {
        if (!IsAsciiPath(Root))
            return new LayoutState(false, false, TextNotAscii);
        try
        {
            foreach (var dir in new[] { Root, Instance, Tools, State, Logs, Tmp, Runtime })
                Directory.CreateDirectory(dir);
            return new LayoutState(true, true, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new LayoutState(false, true, TextNotCreated);
        }
    }

    /// <summary>Points this process's temp folder (and so its children's) at the root's tmp.</summary>
    public void RedirectTemp()
    {
        foreach (var name in new[] { "TMP", "TEMP", "TMPDIR" })
            Environment.SetEnvironmentVariable(name, Tmp);
    }

    public bool TempInsideRoot() =>
        JavaVanillaStep.IsInsideDir(Root, Path.GetTempPath());

    public static bool IsAsciiPath(string path) => path.All(c => c >= 0x20 && c < 0x7F);
}
