using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melrotec.Core.Skin;
using Melrotec.Core.Status;

namespace Melrotec.ViewModels;

/// <summary>
/// The sidebar: the game server's status (pinged on open and every <see cref="StatusPeriod"/>), the
/// news feed (loaded once) and the signed-in player's skin (loaded on open and when the window is
/// activated). Every load is awaited on the window's thread, so the properties change there.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>How often the server status is asked again.</summary>
    public static readonly TimeSpan StatusPeriod = TimeSpan.FromSeconds(60);

    /// <summary>
    /// «Сменить скин»: the auth server's web account page, where the player's skin is uploaded.
    /// The skin textures come from this host (<see cref="SkinProfileClient.TextureHost"/>).
    /// </summary>
    public static readonly string SkinPageUrl = $"https://{SkinProfileClient.TextureHost}/web/user";

    public bool ShowSidebar => Options.ServerStatusBuilt || Options.NewsBuilt || Options.SkinBuilt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasServerStatus), nameof(IsServerOnline), nameof(IsServerOffline),
        nameof(ServerStatusText), nameof(PlayersText), nameof(ServerNamesText))]
    private partial ServerStatus? Status { get; set; }

    public bool HasServerStatus => Status != null;
    public bool IsServerOnline => Status?.Up == true;
    public bool IsServerOffline => Status?.Up == false;
    public string? ServerStatusText => Status?.Title;
    public string? PlayersText => Status?.Detail;
    public string? ServerNamesText => Status?.NamesLine;

    public bool HasNews => News.Count > 0;
    public ObservableCollection<NewsItemViewModel> News { get; } = [];

    [ObservableProperty] public partial SkinProfile? SkinProfile { get; private set; }

    /// <summary>Starts the sidebar's loads; called once, when the screen is built.</summary>
    private void StartSidebar()
    {
        if (!Options.ServerStatusBuilt)
            Options.Report?.Invoke("SLP_STATUS", "OFF");
        else if (Options.PingServer != null)
        {
            _ = PingAsync();
            // The timer is never stopped: it runs as long as the window.
            Options.StartStatusTimer?.Invoke(StatusPeriod, () => _ = PingAsync());
        }

        if (Options.NewsBuilt && Options.LoadNews != null)
            _ = LoadNewsAsync();
        if (Options.SkinBuilt)
            _ = LoadSkinAsync();
    }

    /// <summary>The window came to the front: the skin may have been changed on the site meanwhile.</summary>
    private void OnActivatedSidebar()
    {
        if (Options.SkinBuilt)
            _ = LoadSkinAsync();
    }

    // The core's ping gives Down on any failure rather than throwing.
    private async Task PingAsync()
    {
        var status = await Options.PingServer!(CancellationToken.None);
        Status = status;
        Options.Report?.Invoke("SLP_STATUS", status.ReportValue);
        Options.Report?.Invoke("SLP_ONLINE", status.Online.ToString(CultureInfo.InvariantCulture));
    }

    // The feed gives Down/Bad/Empty with no items on failure; the news plate then stays hidden.
    private async Task LoadNewsAsync()
    {
        var load = await Options.LoadNews!();
        News.Clear();
        foreach (var item in load.Items)
            News.Add(new NewsItemViewModel(item, link => Options.OpenPath?.Invoke(link)));
        OnPropertyChanged(nameof(HasNews));
        Options.Report?.Invoke("NEWS_RESULT", load.ReportValue);
        Options.Report?.Invoke("NEWS_ITEMS", load.Items.Count.ToString(CultureInfo.InvariantCulture));
    }

    // Without a profile id there is nothing to load; a failed load gives Default/Down, which
    // SkinView draws as the plain figure.
    private async Task LoadSkinAsync()
    {
        if (Options.LoadSkin == null) return;
        var profile = await Options.LoadSkin(CancellationToken.None);
        SkinProfile = profile;
        Options.Report?.Invoke("SKIN_RESULT", profile.ReportResult);
        Options.Report?.Invoke("SKIN_MODEL", profile.ReportModel);
        Options.Report?.Invoke("SKIN_CAPE", profile.ReportCape);
    }

    [RelayCommand]
    private void ChangeSkin() => Options.OpenPath?.Invoke(SkinPageUrl);
}
