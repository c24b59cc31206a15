using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Melrotec.ViewModels;
using Melrotec.Views;

namespace Melrotec;

/// <summary>
/// The Avalonia application: the theme and styles, and the main window built from the boot.
/// </summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && Program.Boot is { } boot)
        {
            var window = new MainWindow { DataContext = new MainWindowViewModel(boot, LauncherServices.Create(boot)) };
            desktop.MainWindow = window;
            // A second copy asks this one to show its window.
            if (boot.Single is { } single)
                single.ShowRequested += () => _ = window.ShowAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
