using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using System.Collections.ObjectModel;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

/// <summary>
/// The medication record — the administrations as they come back from the server.
///
/// It shows 5 to start and reveals the rest behind a text toggle. `Items` is what is shown;
/// `_all` holds every row so revealing the rest is local.
/// </summary>
[ChildRecordSection("medication", Order = 41, SideColumn = true)]
public sealed partial class MedicationSectionViewModel : SafeguardingSection
{
    /// <summary>
    /// This is shared by CanToggle and Rebuild. With the 7 design rows, 5 are shown and the toggle
    /// offers all 7.
    /// </summary>
    private const int Collapsed = 5;

    public ObservableCollection<MedicationItem> Items { get; } = [];

    private readonly List<MedicationItem> _all = [];
    private IReadOnlyDictionary<string, string> _names = new Dictionary<string, string>();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToggleText))]
    private bool _showAll;

    public override string TitleKey => "child-sec-safeguarding.medication.title";
    /// <summary>
    /// This is based on _all, so a collapsed list still counts as having items.
    /// </summary>
    public override bool HasItems => _all.Count > 0;

    public bool CanToggle => _all.Count > Collapsed;

    public string ToggleText => ShowAll
        ? Loc.T(KeyPrefix + "medication.show_fewer")
        : Loc.T(KeyPrefix + "medication.show_all", _all.Count);

    /// The title's count — every record, not only the shown ones.
    public string CountText => SafeguardingText.Count(_all.Count, "medication.count");

    /// Whether the cap is reached; the note below says so rather than looking like the whole story.
    public bool IsAtLimit => _all.Count >= SafeguardingApi.Limit;
    public string LimitText => Loc.T(KeyPrefix + "medication.limit", SafeguardingApi.Limit);

    /// "N today" beside the title, so the reader sees it without opening.
    public int TodayCount => _all.Count(i => i.IsToday);
    public bool HasToday => TodayCount > 0;
    public string TodayPill => Loc.T(KeyPrefix + "medication.today_count", TodayCount);

    protected override async Task<string?> FetchAsync()
    {
        // The names resolve alongside the rows.
        var namesTask = SafeguardingViewer.ShowsStaffNames ? SafeguardingNames.LoadAsync() : null;
        // The names task is started before this await, so both requests run at the same time.
        var result = await SafeguardingApi.MedicationAsync(ChildId);
        if (result is not ApiResult<List<MedicationRow>>.Ok ok)
            return result.ErrorMessage ?? Loc.T(KeyPrefix + "medication.load_failed");

        // A name that came back in time never has to wait for a repaint.
        if (namesTask is { IsCompletedSuccessfully: true })
            _names = namesTask.Result;
        Apply(ok.Value);

        // Rebuild when a name lands late — a real name for a "Staff …" already drawn.
        if (namesTask is not null && !namesTask.IsCompleted)
        {
            // Names that arrive after the rows were drawn need a second Apply, because each item
            // builds its signature once, when it is constructed. An empty name map is skipped, so
            // the rows already drawn stay as they are.
            var names = await namesTask;
            if (names.Count > 0) { _names = names; Apply(ok.Value); }
        }
        return null;
    }

    private void Apply(IEnumerable<MedicationRow> rows)
    {
        // Clearing first makes a refetch replace the rows instead of appending to them.
        _all.Clear();
        _all.AddRange(rows.Select(r => new MedicationItem(r, _names)));
        Rebuild();
    }

    [RelayCommand]
    private void Toggle() => ShowAll = !ShowAll;

    /// <summary>
    /// Toggling only re-slices _all, with no refetch.
    /// </summary>
    partial void OnShowAllChanged(bool value) => Rebuild();

    /// Rebuild the row collection from `_all` and whether it's fully open.
    private void Rebuild()
    {
        Items.Clear();
        foreach (var item in ShowAll ? _all : _all.Take(Collapsed)) Items.Add(item);
        // The same item instances are reused across rebuilds, so IsFirst is reset on every shown
        // row. A row that was first before a toggle does not keep the flag.
        for (var i = 0; i < Items.Count; i++) Items[i].IsFirst = i == 0;
        ItemsChanged();
    }

    /// <summary>
    /// These getters are computed from _all and raise nothing themselves, so each one is announced
    /// after every rebuild.
    /// </summary>
    protected override void ItemsChanged()
    {
        base.ItemsChanged();
        OnPropertyChanged(nameof(CanToggle));
        OnPropertyChanged(nameof(ToggleText));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(IsAtLimit));
        OnPropertyChanged(nameof(TodayCount));
        OnPropertyChanged(nameof(HasToday));
        OnPropertyChanged(nameof(TodayPill));
    }

    protected override void FillDesign()
    {
        // Design names may be null, so an empty map stands in for them.
        _names = SafeguardingNames.DesignNames ?? new Dictionary<string, string>();
        Apply(
        [
            new MedicationRow { Id = "m1", Medication = "Paracetamol suspension (Calpol)", Dose = "5 ml", Route = "By mouth", Reason = "Temperature 38.1°C after nap", GivenAt = DesignAt(0, 13, 05), GivenBy = Priya, WitnessId = Me, Notes = "Mum phoned at 12:50 and agreed. Temperature 37.4°C at 13:45." },
            new MedicationRow { Id = "m2", Medication = "Salbutamol inhaler", Dose = "2 puffs", Route = "Inhaled", Reason = "Wheezy after outdoor play", GivenAt = DesignAt(0, 10, 55), GivenBy = Oliver, WitnessId = Leah },
            new MedicationRow { Id = "m3", Medication = "Emollient cream", Dose = "Thin layer", Route = "Topical (skin)", Reason = "Eczema on both hands", GivenAt = DesignAt(1, 15, 20), GivenBy = Sam, WitnessId = Priya },
            new MedicationRow { Id = "m4", Medication = "Salbutamol inhaler", Dose = "2 puffs", Route = "Inhaled", Reason = "Before PE", GivenAt = DesignAt(3, 9, 40), GivenBy = Leah, WitnessId = Oliver },
            new MedicationRow { Id = "m5", Medication = "Emollient cream", Dose = "Thin layer", Route = "Topical (skin)", GivenAt = DesignAt(4, 15, 10), GivenBy = Priya, WitnessId = Sam },
            new MedicationRow { Id = "m6", Medication = "Antihistamine (cetirizine)", Dose = "2.5 ml", Route = "By mouth", Reason = "Hay fever — itchy eyes", GivenAt = DesignAt(8, 11, 00), GivenBy = Oliver, WitnessId = Priya },
            new MedicationRow { Id = "m7", Medication = "Salbutamol inhaler", Dose = "2 puffs", Route = "Inhaled", GivenAt = DesignAt(11, 14, 25), GivenBy = Leah, WitnessId = Sam },
        ]);
    }
}

/// One administration as the reader draws it — the dose set apart, its route as words, the reason
/// and the note as the detail line, and the signature on staff views.
public sealed partial class MedicationItem(
    MedicationRow row,
    IReadOnlyDictionary<string, string> names) : ObservableObject
{
    private const string KeyPrefix = "child-sec-safeguarding.";

    [ObservableProperty] private bool _isFirst;

    public MedicationRow Row { get; } = row;

    /// The medication, trimmed for the row.
    public string Name => string.IsNullOrWhiteSpace(Row.Medication) ? Loc.T(KeyPrefix + "medication.unnamed") : Row.Medication.Trim();

    /// The dose, as given — beside the name, the figure the reader reaches for first.
    public string? Dose => string.IsNullOrWhiteSpace(Row.Dose) ? null : Row.Dose.Trim();
    public bool HasDose => Dose is not null;

    /// When it was given, short and long.
    public string When => SafeguardingText.When(Row.GivenAt);
    public string WhenLong => SafeguardingText.WhenLong(Row.GivenAt);

    /// Given today, on the viewer's clock.
    public bool IsToday => Row.GivenAt is { } when && Formats.ToLocal(when).Date == Formats.Today;

    /// The route and the reason, for the detail line.
    public string Detail { get; } = SafeguardingText.Join(
    [
        (string.IsNullOrWhiteSpace(row.Route) ? null : SafeguardingText.Route(row.Route)) ?? "",
        row.Reason?.Trim() ?? "",
    ]);

    public bool HasDetail => Detail.Length > 0;

    public string? Notes => string.IsNullOrWhiteSpace(Row.Notes) ? null : Row.Notes.Trim();
    public bool HasNotes => Notes is not null;

    /// The signature — given and witnessed, staff views only.
    public string? SignedText { get; } = BuildSigned(row, names);
    public bool HasSigned => SignedText is not null;

    /// <summary>
    /// This returns null on non-staff views whatever names resolve. Otherwise it shows both names,
    /// or whichever one resolves, or null when neither does, which hides the line.
    /// </summary>
    private static string? BuildSigned(MedicationRow row, IReadOnlyDictionary<string, string> names)
    {
        if (!SafeguardingViewer.IsStaffView) return null;
        var giver = SafeguardingNames.NameFor(row.GivenBy, names);
        var witness = SafeguardingNames.NameFor(row.WitnessId, names);
        return giver is not null && witness is not null ? Loc.T(KeyPrefix + "medication.signed.both", giver, witness)
            : giver is not null ? Loc.T(KeyPrefix + "medication.signed.giver", giver)
            : witness is not null ? Loc.T(KeyPrefix + "medication.signed.witness", witness)
            : null;
    }
}
