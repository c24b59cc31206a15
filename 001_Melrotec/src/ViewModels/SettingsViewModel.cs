using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melrotec.Core;
using Melrotec.Core.Memory;
using Melrotec.Core.Settings;

namespace Melrotec.ViewModels;

/// <summary>
/// Окно «Настройки»: память под игру, папка игры и версия лаунчера.
///
/// Выбор памяти сохраняется сразу при смене значения ползунка; «Готово» закрывает
/// без повтора записи. Снаружи сообщается о новом выборе через <c>onMemoryChanged</c>.
/// <c>gameRoot</c> — только сведения, файл не трогаем.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    public const string TextSaveFailed =
        "Не получилось запомнить память — проверь, что диск не переполнен, и попробуй ещё раз";

    /// <summary>Показывается, когда смена папки не удалась.</summary>
    public const string TextFolderKept =
        "Папка игры осталась прежней — «Играть» работает как раньше";

    public const string TextFolderLocked =
        "Папку можно сменить, когда игра закрыта и лаунчер ничего не качает";

    private readonly ulong? _ramBytes;
    private readonly string _settingsPath;
    private readonly Action<MemoryChoice>? _onMemoryChanged;
    private readonly Action _close;
    private readonly Action? _openLauncherLog;
    private readonly Func<Task>? _chooseFolder;
    private readonly Func<bool>? _folderLocked;

    /// <summary>Выбор на момент открытия окна; с ним сравнивается <see cref="HasChanges"/>.</summary>
    public MemoryChoice Opened { get; }

    public SettingsViewModel(ulong? ramBytes, string settingsPath, string? gameRoot, Action close,
        System.Windows.Input.ICommand? forgetLogin = null, Func<Task>? chooseFolder = null, Action? openLauncherLog = null,
        Action<MemoryChoice>? onMemoryChanged = null,
        Func<bool>? folderLocked = null)
    {
        _folderLocked = folderLocked;
        _ramBytes = ramBytes;
        _settingsPath = settingsPath;
        _close = close;
        _chooseFolder = chooseFolder;
        _openLauncherLog = openLauncherLog;
        _onMemoryChanged = onMemoryChanged;
        GameRoot = gameRoot;
        ForgetLoginCommand = forgetLogin;

        var file = LauncherSettingsFile.Load(settingsPath);
        // A stored amount goes through the same plan as a new choice, so a value outside the range
        // for this PC opens already clamped.
        var opened = MemoryPlan.ForBytes(ramBytes, file.MemoryGb);
        Opened = opened;
        // Opened and Choice start equal, so Confirm starts disabled until the user makes a change.
        Choice = opened;
        Apply(opened);
    }

    /// <summary>Текущий выбор; ползунок и подписи читают отсюда.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MinGb))]
    [NotifyPropertyChangedFor(nameof(MaxGb))]
    [NotifyPropertyChangedFor(nameof(Gb))]
    [NotifyPropertyChangedFor(nameof(IsAuto))]
    [NotifyPropertyChangedFor(nameof(Source))]
    [NotifyPropertyChangedFor(nameof(ValueText))]
    [NotifyPropertyChangedFor(nameof(AutoText))]
    [NotifyPropertyChangedFor(nameof(HasChanges))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    public partial MemoryChoice Choice { get; private set; }

    /// <summary>Выбор уже не равен открывшемуся — есть что подтверждать.</summary>
    public bool HasChanges => Choice.Gb != Opened.Gb || Choice.Auto != Opened.Auto;

    /// <summary>Значение ползунка; каждая смена извне сохраняется в файл.</summary>
    [ObservableProperty]
    public partial double SliderValue { get; set; }

    /// <summary>Текст ошибки записи; null — ошибки нет.</summary>
    [ObservableProperty]
    public partial string? Error { get; private set; }

    public int MinGb => Choice.MinGb;

    public int MaxGb => Choice.MaxGb;

    public int Gb => Choice.Gb;

    public bool IsAuto => Choice.Auto;

    public string? Source => Choice.Source;

    public string ValueText => Gb.ToString(CultureInfo.InvariantCulture) + " ГБ";

    public string AutoText =>
        "Авто: " + Choice.DefaultGb.ToString(CultureInfo.InvariantCulture) + " ГБ — " +
        (Choice.RamGb > 0
            ? "по твоим " + Choice.RamGb.ToString(CultureInfo.InvariantCulture) + " ГБ"
            : "память ПК узнать не вышло");

    public string? GameRoot { get; }

    public string GameRootText => GameRoot ?? "папка не выбрана";

    public string VersionText => "Версия лаунчера " + LauncherInfo.Version;

    public bool CanChooseFolder => _chooseFolder is not null;

    /// <summary>
    /// Папку меняют, когда игра закрыта и лаунчер ничего не качает; занятость сообщает
    /// внешний <c>folderLocked</c>.
    /// </summary>
    public bool CanChooseFolderNow => CanChooseFolder && !(_folderLocked?.Invoke() ?? false);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FolderKeptText))]
    public partial string? FolderPickError { get; set; }

    public string? FolderKeptText => FolderPickError is null ? null : TextFolderKept;

    /// <summary>Почему кнопка смены папки неактивна и когда вернётся.</summary>
    public string? FolderLockedText =>
        !CanChooseFolder || CanChooseFolderNow ? null : TextFolderLocked;

    /// <summary>Занятость изменилась — пересчитать кнопку в открытом окне.</summary>
    public void RefreshFolderLock()
    {
        OnPropertyChanged(nameof(CanChooseFolderNow));
        OnPropertyChanged(nameof(FolderLockedText));
        ChooseFolderCommand.NotifyCanExecuteChanged();
    }

    public bool CanOpenLauncherLog => _openLauncherLog is not null;

    /// <summary>Команда «забыть вход»; её даёт вызывающий.</summary>
    public System.Windows.Input.ICommand? ForgetLoginCommand { get; }

    public bool CanForgetLogin => ForgetLoginCommand is not null;

    /// <summary>
    /// Запоминает выбранный объём памяти в гигабайтах.
    /// </summary>
    public void Remember(int gb) => Store(MemoryPlan.ForBytes(_ramBytes, gb));

    private void Store(MemoryChoice next)
    {
        if (next.Gb == Choice.Gb && next.Auto == Choice.Auto)
        {
            // A clamped value can equal the current choice, for example dragging past the maximum;
            // this only moves the slider back and writes nothing.
            Apply(Choice); // пришёл кламп выбранного: сдвинуть ползунок, писать не с чего
            return;
        }

        // Auto is stored as null so the amount is picked again from the PC memory on the next load
        // rather than kept as a fixed number.
        if (Save(next.Auto ? null : next.Gb))
        {
            Apply(next);
            // Listeners hear about a change only once it is on disk; a failed save leaves them
            // with the old choice.
            _onMemoryChanged?.Invoke(next); // только после записи
        }
        else
        {
            // On failure the slider snaps back to the stored choice, and Error carries the
            // message.
            Apply(Choice); // ползунок не врёт о том, чего не записали
        }
    }

    [RelayCommand]
    private void Auto() => Store(MemoryPlan.ForBytes(_ramBytes, null));

    /// <summary>
    /// Confirm only closes the dialog; each change was already saved when it was made.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasChanges))]
    private void Confirm() => _close();

    [RelayCommand]
    private void Close() => _close();

    [RelayCommand]
    private void OpenLauncherLog() => _openLauncherLog?.Invoke();

    [RelayCommand(CanExecute = nameof(CanChooseFolderNow))]
    private Task ChooseFolder() =>
        _chooseFolder is not null && CanChooseFolderNow ? _chooseFolder() : Task.CompletedTask;

    /// <summary>Пишет выбор в файл настроек, сохраняя остальные поля; нечитаемый файл не перезаписывается.</summary>
    private bool Save(int? gb)
    {
        try
        {
            // An unreadable file is left untouched, because saving a fresh default would wipe the
            // other settings kept in it.
            if (!LauncherSettingsFile.TryLoad(_settingsPath, out var file))
            {
                Error = TextSaveFailed;
                return false;
            }

            // The with copy changes only MemoryGb, so the other fields read from the file are
            // written back as they were.
            LauncherSettingsFile.Save(_settingsPath, file with { MemoryGb = gb });
            Error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = TextSaveFailed;
            return false;
        }
    }

    private void Apply(MemoryChoice choice)
    {
        Choice = choice;
        // While the flag is set, setting the slider in code does not count as a user change, which
        // would otherwise save again and recurse through Store.
        _quiet = true;
        try
        {
            SliderValue = choice.Gb;
        }
        finally
        {
            _quiet = false;
        }
    }

    private bool _quiet;

    partial void OnSliderValueChanged(double value)
    {
        if (_quiet)
            return;

        // The slider gives a double; for example, 5.5 rounds to 6 and 5.49 to 5 before the plan
        // clamps it to the allowed range.
        var gb = (int)Math.Round(value, MidpointRounding.AwayFromZero);
        Remember(gb);
    }
}
