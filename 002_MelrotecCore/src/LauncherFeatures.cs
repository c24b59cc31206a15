/*
 * Compile-time feature switches. As consts they are baked into the code that reads them, so
 * changing one needs a rebuild.
 */
namespace Melrotec.Core;

public static class LauncherFeatures
{
    public const bool SendLogs = true;
    public const bool ServerStatus = true;
    public const bool News = true;
    public const bool Skin = true;
    public const bool SelfUpdate = true;
}
