using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>
/// The section body: the filter bar, the summary line, the observations newest
/// first (each with the photo count of its day), and a "show more" footer that
/// pages through what is already loaded. Search and area both filter locally
/// over the loaded entries, so typing never costs a round trip; only opening
/// an observation asks for re-authentication.
/// </summary>
[ChildRecordSection("observations", Order = 30)]
public sealed partial class ObservationsSectionViewModel : ObservationSectionBase
{
    /// <summary>
    /// One page of entries; "show more" and "show fewer" step by this count.
    /// </summary>
    private const int PageSize = 8;

    private List<ObservationItem> _all = [];
    private ChildObservationData _data = new();
    private IReadOnlyDictionary<string, string> _authors = new Dictionary<string, string>();
    private int _shown = PageSize;

    public ObservableCollection<ObservationItem> Visible { get; } = new();
    public ObservableCollection<string> Areas { get; } = new();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string? _selectedArea;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private bool _noMatches;

    [ObservableProperty]
    private bool _canShowMore;

    [ObservableProperty]
    private string _showMoreText = "";

    [ObservableProperty]
    private bool _canShowFewer;

    [ObservableProperty] private string? _photosNote;

    public override string TitleKey => "child-sec-observations.title";

    /// <summary>A child with four entries or fewer gets no filter bar to
    /// dismiss.</summary>
    public bool ShowFilters => _all.Count > 4;

    /// <summary>One area is a label, not a choice — the bar then carries the
    /// search box alone instead of a single-entry combo.</summary>
    public bool HasAreas => Areas.Count > 2;

    /// <summary>Loads the author names and fills the section from the fetched
    /// data.</summary>
    protected override async Task ApplyDataAsync(ChildObservationData data)
    {
        _data = data;
        _authors = await AuthorDirectory.GetAsync();
        Fill();
    }

    /// <summary>Fills from <see cref="ObservationsDesign"/> because the
    /// designer gives no child to load observations for.</summary>
    public override void ApplyDesignData()
    {
        EnsureDesignChild();
        _data = ObservationsDesign.Data();
        _authors = ObservationsDesign.Authors;
        Fill();
    }

    private void Fill()
    {
        // Undated photos count towards no day. A day with three photos maps to 3.
        var photosByDay = _data.Photos.Where(p => p.Day.HasValue)
            .GroupBy(p => p.Day!.Value)
            .ToDictionary(g => g.Key, g => g.Count());

        // Undated observations sort last through DateOnly.MinValue. Entries on the same day go
        // newest created first.
        _all = _data.Observations
            .OrderByDescending(o => o.Day ?? DateOnly.MinValue)
            .ThenByDescending(o => o.CreatedAt)
            .Select(o =>
            {
                var name = AuthorDirectory.NameFor(o.StaffId, _authors);
                // An observation without a day takes no photos rather than
                // borrowing some.
                var photos = o.Day is { } d && photosByDay.TryGetValue(d, out var n) ? n : 0;
                return new ObservationItem(o, name, photos, OpenItem);
            })
            .ToList();

        var allAreasLabel = Loc.T("child-sec-observations.filter.all_areas");
        // Read before Areas is cleared, so a reload keeps the chosen area while it still exists
        // and otherwise falls back to all areas.
        var keep = SelectedArea;
        Areas.Clear();
        Areas.Add(allAreasLabel);
        // Areas differing only in case collapse to the first spelling met, which comes from the
        // newest entry.
        foreach (var a in _all.Select(i => i.Area).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(a => a))
            Areas.Add(a);
        SelectedArea = keep is not null && Areas.Contains(keep) ? keep : allAreasLabel;

        // Undated entries sort last, so a null day here means no entry has a day, and the summary
        // shows no date.
        var first = _all.FirstOrDefault()?.Row.Day;
        Summary = _all.Count == 0 ? "" : _all.Count == 1
            ? Loc.T("child-sec-observations.summary_one", first is { } one ? ObsDates.Date(one) : "")
            : Loc.T("child-sec-observations.summary", _all.Count, first is { } f ? ObsDates.Date(f) : "");

        PhotosNote = _data.PhotosFailed ? Loc.T("child-sec-observations.photos.unavailable") : null;
        IsEmpty = _all.Count == 0;
        // Both are computed from _all and Areas, so nothing raises their change but this.
        OnPropertyChanged(nameof(ShowFilters));
        OnPropertyChanged(nameof(HasAreas));
        // Setting SelectedArea to the value it already holds raises no change, so the list is
        // rebuilt here as well.
        Rebuild();
    }

    /// <summary>A changed filter starts again from the first page.</summary>
    partial void OnSearchChanged(string value) { _shown = PageSize; Rebuild(); }
    partial void OnSelectedAreaChanged(string? value) { _shown = PageSize; Rebuild(); }

    private void Rebuild()
    {
        IEnumerable<ObservationItem> matches = _all;
        // The "all areas" entry is matched by its localised text, which stands for no area filter.
        var allAreasLabel = Loc.T("child-sec-observations.filter.all_areas");
        if (!string.IsNullOrEmpty(SelectedArea) && SelectedArea != allAreasLabel)
            matches = matches.Where(i => string.Equals(i.Area, SelectedArea, StringComparison.OrdinalIgnoreCase));

        // Every word must occur, in any order, so "blue paint" matches "painted the blue door".
        var term = Search?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(term))
            matches = matches.Where(i => term.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .All(t => i.SearchText.Contains(t)));

        var matching = matches.ToList();
        Visible.Clear();
        // "show more" lengthens what was drawn; the filters cut the whole log.
        foreach (var it in matching.Take(_shown)) Visible.Add(it);

        // Only when entries exist but the filters hide all of them. An empty log shows IsEmpty
        // instead.
        NoMatches = _all.Count > 0 && matching.Count == 0;
        // With 20 matches and 8 shown, rest is 12 and the button reads "show 8 more". After one
        // click 16 are shown, rest is 4 and it reads "show 4".
        var rest = matching.Count - Visible.Count;
        CanShowMore = rest > 0;
        // With a page or less left, "show 8 more" to reveal 3 overstates the
        // click; the exact number instead.
        ShowMoreText = rest <= PageSize
            ? Loc.T("child-sec-observations.show_rest", rest)
            : Loc.T("child-sec-observations.show_more", PageSize, rest);
        // Offered only on the last page, and only once more than one page is showing.
        CanShowFewer = !CanShowMore && Visible.Count > PageSize;
    }

    /// <summary>
    /// _shown may pass the match count; Take stops at what there is.
    /// </summary>
    [RelayCommand] private void ShowMore() { _shown += PageSize; Rebuild(); }
    [RelayCommand] private void ShowFewer() { _shown = PageSize; Rebuild(); }

    [RelayCommand]
    private void ClearFilters()
    {
        Search = "";
        // The first entry is the "all areas" label.
        SelectedArea = Areas.FirstOrDefault();
    }

    /// <summary>Opens the whole log with this observation selected — swiping
    /// inside works over the already-loaded entries and their photos, with
    /// nothing fetched mid-swipe. Outside the designer, opening asks for
    /// re-authentication first.</summary>
    private async void OpenItem(ObservationItem item)
    {
        // Nothing awaits this async void, so any exception is logged here rather than lost.
        try
        {
            // A refused or cancelled re-authentication returns without opening anything.
            if (!PageViewModel.DesignMode
                && !await Reauth.RequireAsync("observation", Loc.T("child-sec-observations.reauth"), alwaysRequire: true)) return;

            // Newest first over the whole log, regardless of the current
            // filter — that is what the swipe continues through.
            var rows = _all.Select(i => i.Row).ToList();
            // The index is into the whole log, not into the filtered list.
            var start = rows.IndexOf(item.Row);
            Nav.Push(new ObservationDetailPageViewModel(Child ?? ObservationsDesign.Child, rows, start, _data, _authors));
        }
        catch (Exception ex) { Log.Error("child-sec-observations: could not open observation", ex); }
    }
}
