using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>A dashboard card listing items that need attention.
/// <c>ShowAllClear</c> keeps it reassuring when its list is empty.</summary>
public sealed partial class AttentionCardViewModel : ViewModelBase
{
    public AttentionCardViewModel(string title, string allClearText)
    {
        Title = title;
        AllClearText = allClearText;
        Items = [];
    }

    public string Title { get; }
    public string AllClearText { get; }
    public ObservableCollection<AttentionItem> Items { get; }
    public bool HasItems => Items.Count > 0;
    public bool ShowAllClear => Items.Count == 0 && UnavailableText is null;

    /// <summary>Set when the card could not be loaded, so an outage isn't mistaken for all-clear.
    /// A non-null value replaces the all-clear state.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAllClear), nameof(HasUnavailable))]
    private string? _unavailableText;

    public bool HasUnavailable => UnavailableText is not null;

    public string CountText => Items.Count.ToString();

    /// <summary>
    /// Orders by Rank each time; OrderBy is stable, so equal ranks keep their input order.
    /// </summary>
    public void Set(IEnumerable<AttentionItem> items, string? unavailable = null)
    {
        Items.Clear();
        foreach (var item in items.OrderBy(i => i.Rank))
            Items.Add(item);

        // The generated setter notifies only when the value changes, so the notifications below
        // still run when it stays null.
        UnavailableText = unavailable;
        // These getters read Items, and changing the collection does not notify them, so raise
        // them after refilling.
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(ShowAllClear));
        OnPropertyChanged(nameof(CountText));
    }
}
