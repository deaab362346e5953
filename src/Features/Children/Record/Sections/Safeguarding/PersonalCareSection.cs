/*
 * Loads a child's personal-care rows, keeps all of them in one list, and shows a growing prefix of
 * that list grouped by local day. FetchAsync starts the staff-name lookup next to the row request
 * when staff names may be shown, replaces the list, resets the page and calls Rebuild.
 * ShowMoreCare widens the prefix by one page and rebuilds. Rebuild turns each day group into a
 * CareDay of CareEntry tiles, and gives each entry the same-kind entry just before it that day so
 * the tile can show the gap. ItemsChanged then raises change notices for the summary, concern and
 * show-more values, which are all worked out from the full list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

/// <summary>
/// Personal care — nappy changes, toilet visits and sleeps, newest first, grouped by day, with any
/// concern raised. A page of entries shows at first; "show more" adds the next page.
/// </summary>
[ChildRecordSection("personal-care", Order = 42)]
public sealed partial class PersonalCareSectionViewModel : SafeguardingSection
{
    /// <summary>
    /// Both the number of entries shown at first and the step that each "show more" adds.
    /// </summary>
    private const int Page = 8;

    /// <summary>
    /// Every fetched row, in the API's newest-first order and capped at SafeguardingApi.Limit; only
    /// the first _shown of them are drawn.
    /// </summary>
    private readonly List<PersonalCareRow> _all = [];
    private IReadOnlyDictionary<string, string> _names = new Dictionary<string, string>();
    private int _shown = Page;

    public ObservableCollection<CareDay> PersonalCare { get; } = [];

    public override string TitleKey => "child-sec-safeguarding.care.title";
    public override bool HasItems => _all.Count > 0;

    public string PersonalCareSummary => SafeguardingText.Count(_all.Count, "care.count");

    /// <summary>
    /// Counts concerns across all fetched rows, not only the shown ones; a concern that is only
    /// whitespace is not counted, the same rule CareEntry.ConcernDisplay uses.
    /// </summary>
    private int ConcernCount => _all.Count(r => !string.IsNullOrWhiteSpace(r.Concern));
    public bool HasPersonalCareConcerns => ConcernCount > 0;
    public string PersonalCareConcernDisplay => SafeguardingText.Count(ConcernCount, "care.concerns");

    /// <summary>
    /// With 20 rows and 16 shown, this is true and the label offers Min(8, 4) = 4 more; with 10
    /// rows and 8 shown, it offers 2.
    /// </summary>
    public bool CanShowMoreCare => _all.Count > _shown;
    public string ShowMoreCareLabel => Loc.T("child-sec-safeguarding.care.show_more", Math.Min(Page, _all.Count - _shown));

    protected override async Task<string?> FetchAsync()
    {
        // The name request starts before the rows are awaited, so the two calls overlap; when
        // staff names are not shown, the task is null and _names keeps its earlier value.
        var namesTask = SafeguardingViewer.ShowsStaffNames ? SafeguardingNames.LoadAsync() : null;
        var result = await SafeguardingApi.PersonalCareAsync(ChildId);
        // On failure this returns the error text and leaves the earlier list and tiles in place; a
        // null return means success.
        if (result is not ApiResult<List<PersonalCareRow>>.Ok ok)
            return result.ErrorMessage ?? Loc.T("child-sec-safeguarding.care.load_failed");
        if (namesTask is not null) _names = await namesTask;
        _all.Clear();
        // A null body counts as no rows.
        _all.AddRange(ok.Value ?? []);
        // Each fetch drops back to the first page.
        _shown = Page;
        Rebuild();
        return null;
    }

    [RelayCommand]
    private void ShowMoreCare()
    {
        // _shown can go past the row count; Take in Rebuild simply stops at the end of the list.
        _shown += Page;
        Rebuild();
    }

    /// <summary>The shown entries, by local day, newest first.</summary>
    private void Rebuild()
    {
        PersonalCare.Clear();
        var shown = _all.Take(_shown).ToList();
        // Groups by the local calendar date of At, and rows with no time share a DateTime.MinValue
        // group; GroupBy keeps first-seen order, so newest-first rows give newest-first days, each
        // with its entries still newest first.
        foreach (var day in shown.GroupBy(r => r.At is { } at ? Formats.ToLocal(at).Date : DateTime.MinValue))
        {
            // Previous searches the full list, so the last entry on a page still gets its gap to
            // an earlier entry that is not yet shown.
            var entries = day.Select(r => new CareEntry(r, Previous(r), _names)).ToList();
            // Marks the top (newest) entry of each day.
            for (var i = 0; i < entries.Count; i++) entries[i].IsFirst = i == 0;
            PersonalCare.Add(new CareDay(day.Key, entries));
        }
        ItemsChanged();
    }

    /// <summary>The entry of the same kind just before this one on the same day, if any.</summary>
    private PersonalCareRow? Previous(PersonalCareRow row)
        => row.At is not { } at ? null
            : _all.Where(r => r.CareType == row.CareType && r.At is { } a && a < at
                              && Formats.ToLocal(a).Date == Formats.ToLocal(at).Date)
                  .MaxBy(r => r.At);

    protected override void ItemsChanged()
    {
        base.ItemsChanged();
        OnPropertyChanged(nameof(PersonalCareSummary));
        OnPropertyChanged(nameof(HasPersonalCareConcerns));
        OnPropertyChanged(nameof(PersonalCareConcernDisplay));
        OnPropertyChanged(nameof(CanShowMoreCare));
        OnPropertyChanged(nameof(ShowMoreCareLabel));
    }

    /// <summary>
    /// Sample rows for the design run: c1, a nappy at 14:10, finds c3, a nappy at 10:05, as its
    /// previous entry, so it shows a gap of 4 h 5 min, and the sleep c2 shows none.
    /// </summary>
    protected override void FillDesign()
    {
        _names = SafeguardingNames.DesignNames ?? new Dictionary<string, string>();
        _all.Clear();
        _all.AddRange(
        [
            new PersonalCareRow { Id = "c1", CareType = "nappy", At = DesignAt(0, 14, 10), StaffId = Priya },
            new PersonalCareRow { Id = "c2", CareType = "sleep", At = DesignAt(0, 12, 30), StaffId = Oliver, Notes = "Slept for an hour" },
            new PersonalCareRow { Id = "c3", CareType = "nappy", At = DesignAt(0, 10, 5), StaffId = Priya, Concern = "Redness" },
        ]);
        Rebuild();
    }
}

/// <summary>One day's personal care.</summary>
public sealed class CareDay(DateTime localDate, IReadOnlyList<CareEntry> entries)
{
    /// <summary>
    /// Both texts are worked out once, when the day is built.
    /// </summary>
    public string WeekdayDisplay { get; } = SafeguardingText.Day(localDate);
    public string EntryCountDisplay { get; } = SafeguardingText.Count(entries.Count, "care.count");
    public IReadOnlyList<CareEntry> Entries { get; } = entries;
}

/// <summary>One personal-care entry as the tile draws it.</summary>
public sealed class CareEntry(PersonalCareRow row, PersonalCareRow? previous, IReadOnlyDictionary<string, string> names)
{
    /// <summary>
    /// Only the care-type lookup below builds its key from this prefix.
    /// </summary>
    private const string KeyPrefix = "child-sec-safeguarding.";

    public bool IsFirst { get; set; }

    /// <summary>
    /// Empty when the row has no time.
    /// </summary>
    public string TimeDisplay { get; } = row.At is { } at ? Formats.Time(at) : "";

    public string CareTypeDisplay
    {
        get
        {
            // With " Nappy " the key becomes child-sec-safeguarding.care.type.nappy; when the
            // lookup comes back as the key itself, the trimmed raw value is shown instead.
            var raw = (row.CareType ?? "").Trim();
            var key = KeyPrefix + "care.type." + raw.ToLowerInvariant();
            var word = Loc.T(key);
            return word != key ? word : raw;
        }
    }

    /// <summary>
    /// A null or unknown type gets the HandHeart icon.
    /// </summary>
    public MaterialIconKind CareTypeIconKind => row.CareType?.Trim().ToLowerInvariant() switch
    {
        "nappy" => MaterialIconKind.HumanBabyChangingTable,
        "toilet" => MaterialIconKind.Toilet,
        "sleep" => MaterialIconKind.Sleep,
        _ => MaterialIconKind.HandHeart,
    };

    /// <summary>How long since the one before of the same kind that day; "" for the first.</summary>
    public string TimeSinceDisplay { get; } = row.At is { } at && previous?.At is { } before
        ? Loc.T("child-sec-safeguarding.care.since", Gap(at - before)) : "";

    /// <summary>
    /// For 4 h 5 min, TotalHours is about 4.08, so this gives hours 4 and minutes 5; for 45 min it
    /// gives the minutes text with 45; 26 h 10 min gives 26 and 10.
    /// </summary>
    private static string Gap(TimeSpan t) => t.TotalHours >= 1
        ? Loc.T("child-sec-safeguarding.care.gap_hours", (int)t.TotalHours, t.Minutes)
        : Loc.T("child-sec-safeguarding.care.gap_minutes", (int)t.TotalMinutes);

    /// <summary>
    /// A concern that is only whitespace counts as none, and a real one is trimmed.
    /// </summary>
    public string? ConcernDisplay { get; } = string.IsNullOrWhiteSpace(row.Concern) ? null : row.Concern.Trim();
    public bool HasConcern => ConcernDisplay is not null;

    /// <summary>Who saw to it, on staff views where the name resolves.</summary>
    public string? ResponsibleDisplay { get; } = SafeguardingViewer.IsStaffView ? SafeguardingNames.NameFor(row.StaffId, names) : null;
    /// <summary>
    /// False on non-staff views, and also when the staff id is missing or has no non-blank name in
    /// the map.
    /// </summary>
    public bool HasResponsible => ResponsibleDisplay is not null;

    public string? Notes { get; } = string.IsNullOrWhiteSpace(row.Notes) ? null : row.Notes.Trim();
    public bool HasNotes => Notes is not null;
}
