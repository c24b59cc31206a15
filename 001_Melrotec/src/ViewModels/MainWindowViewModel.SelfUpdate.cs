using Melrotec.Core;
using Melrotec.Core.Contract;
using Melrotec.Core.Game;
using Melrotec.Core.Updates;

namespace Melrotec.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The self-update flow as the startup stage runs it: the local feed folder from the overrides,
    /// else the web feed where the launcher is published; the game check through the boot's guard;
    /// the state folder of the layout (none without a layout, so nothing is applied).
    /// </summary>
    public static SelfUpdateFlow SelfUpdateFlowFor(StartupState boot, LauncherServices services)
    {
        var feedDir = services.Overrides?.Value?.UpdateFeedDir;
        var updater = (services.SelfUpdater ?? (feed => new Updates.SelfUpdate(feed)))(feedDir ?? MinLauncherGate.DownloadUrl);
        return new SelfUpdateFlow(updater,
            feedDir is null ? SelfUpdateFeedKind.Web : SelfUpdateFeedKind.Local,
            LauncherInfo.Version,
            () => boot.Guard?.Check() == GameGuardState.GameRunning,
            boot.Log, boot.Report, services.Layout?.State);
    }

    /// <summary>
    /// Runs before the session check; the flow reports SELFUPDATE itself. While it downloads and
    /// applies, its text and percent go to the stage and the banner. It never throws into the start.
    /// </summary>
    private async Task RunSelfUpdateAsync()
    {
        // Not built: no check at all, and no SELFUPDATE in the report.
        if (LauncherFeatures.SelfUpdate)
        {
            var progress = new Progress<SelfUpdateProgress>(p =>
            {
                StartupStatus = p.Text;
                StartupProgress = p.Percent;
                UpdateBannerText = $"{p.Text} {p.Percent}%";
            });
            try
            {
                await SelfUpdateFlowFor(_boot, _services).RunAsync(progress);
            }
            catch (Exception e)
            {
                _boot.Log.Error("самообновление упало — играем на своей версии", e);
                Set("SELFUPDATE", "FAILED");
            }
            finally
            {
                UpdateBannerText = null;
            }
        }
    }
}
