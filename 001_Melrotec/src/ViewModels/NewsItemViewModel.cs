using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melrotec.Core.News;
namespace Melrotec.ViewModels;

public sealed partial class NewsItemViewModel : ObservableObject {
    private readonly NewsItem _item;
    /// <summary>
    /// Callback that receives the item's link when the generated open command runs.
    /// </summary>
    private readonly Action<string> _open;

    public NewsItemViewModel(NewsItem item, Action<string> open) {
        _item = item;
        _open = open;
    }
    
    public string Date => _item.DateText;
    public string Title => _item.Title;
    public string Text => _item.Text;
    /// <summary>
    /// True when the item's text has at least one character, so an empty string counts as no text.
    /// </summary>
    public bool HasText => _item.Text.Length > 0;
    public string? Link => _item.Link;
    public bool HasLink => _item.Link != null;

    /// <summary>
    /// HasLink gates the command, which is why Open may assert Link as non-null.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasLink))]
    private void Open() => _open(_item.Link!);
}
