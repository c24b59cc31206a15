using Avalonia.Controls;
using Melrotec.ViewModels;

namespace Melrotec.Views;

/// <summary>
/// Диалог «Отправить логи». Отдаёт модели копирование кода в буфер обмена окна.
/// </summary>
public partial class SendLogsDialog : UserControl
{
    public SendLogsDialog()
    {
        InitializeComponent();
        // Each new view model gets the clipboard of the window this dialog sits in.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is SendLogsViewModel vm)
                vm.CopyText = CopyAsync;
        };
    }

    /// <summary>No clipboard (detached view) fails the copy, so the model does not claim it copied.</summary>
    private Task CopyAsync(string text) =>
        TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard
            ? clipboard.SetTextAsync(text)
            : throw new InvalidOperationException("нет буфера обмена");
}
