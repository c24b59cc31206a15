using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Melrotec.ViewModels;

/// <summary>
/// Окно отказа: лаунчер уже открыт у другого пользователя Windows.
/// Единственное действие — закрыть окно.
/// </summary>
public partial class BlockedViewModel(Action close) : ObservableObject
{
    public string Text => "Лаунчер уже открыт у другого пользователя Windows — закрой его там";

    /// <summary>
    /// The window's only action. The caller's close callback decides what closing it means.
    /// </summary>
    [RelayCommand]
    private void Close() => close();
}
