namespace ZalvoVo.Desktop.Features.Home;

using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.Features.Staff.MyChildren;
using ZalvoVo.Desktop.Features.Consent.Mine;

/// <summary>Everything the family home shows: the children, today's marks, term dates, forms and setting names.</summary>
public sealed class FamilySnapshot : HomeSnapshot
{
    public List<MyChildMark>? Marks { get; set; }
    public List<HomeTermDate>? Terms { get; set; }
    public List<MyConsentForm>? Forms { get; set; }
    public List<HubChild> Children { get; set; } = [];
    public Dictionary<string, string> Locations { get; set; } = [];
    public Dictionary<string, string> Brands { get; set; } = [];
}

/// <summary>
/// Home for parents and externals: the children linked to the account and the forms waiting on them.
/// </summary>
public sealed partial class FamilyDashboardViewModel(bool external) : HomeDashboard<FamilySnapshot>
{
    /// <summary>Same dashboard for both audiences — only the title, copy and which child rows list differ.</summary>
    public bool IsExternal { get; } = external;

    /// <summary>
    /// Separate cache keys per audience, so a parent's cached snapshot is never rendered on the
    /// external home, and the reverse.
    /// </summary>
    protected override string CacheKey => IsExternal ? "home.external" : "home.parent";

    public override string Subtitle => Loc.T(IsExternal ? "home.subtitle.external" : "home.subtitle.parent");

    /// <summary>
    /// The external list leaves out attendance because that build never reads or shows marks.
    /// </summary>
    public override IReadOnlyList<string> LiveTables { get; } = external
        ? ["children", "consent_form_recipients"]
        : ["attendance", "children", "consent_form_recipients"];

    public ObservableCollection<FamilyChildCard> Children { get; } = [];

    public AttentionCardViewModel Forms { get; } = new(Loc.T("home.forms.title"), "");

    /// <summary>"Your children" vs "Children for settings linked to your account".</summary>
    public string ChildrenTitle => Loc.T(IsExternal ? "home.family.title_external" : "home.family.title_parent");

    public string EmptyTitle => Loc.T(IsExternal ? "home.family.empty_external.title" : "home.family.empty_parent.title");
    public string EmptyBody => Loc.T(IsExternal ? "home.family.empty_external.body" : "home.family.empty_parent.body");
    public bool ShowNoChildren => HasData && Children.Count == 0;
    public bool HasChildren => Children.Count > 0;
    [ObservableProperty] private bool _hasForms;

    protected override async Task<(FamilySnapshot?, FetchError?)> FetchAsync()
    {
        // With no signed-in user this fails before any network call.
        if (Svc.Auth.UserId is not { Length: > 0 } userId)
            return (null, new(Loc.T("home.error.no_session"), false));

        var links = await HomeApi.MyChildren(userId);
        // If the guardian-link read fails, the whole fetch fails and nothing else is read.
        if (links.ValueOrDefault is not { } linked) return (null, FetchError.From(links));

        // The same child can come back more than once when the guardian row matches through more than one
        // path, so only the first of each is kept.
        var snap = new FamilySnapshot
        {
            Children = linked.Select(r => r.Child).OfType<HubChild>()
                .GroupBy(c => c.Id).Select(g => g.First()).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
        };
        // With no linked children the other reads are skipped, forms included, so Forms stays null
        // and the forms card renders empty.
        if (snap.Children.Count == 0) return (snap, null);

        var ids = snap.Children.Select(c => c.Id).ToList();
        // Children with no location or brand are left out of these lookups, and Distinct asks for
        // each id once.
        var locIds = snap.Children.Select(c => c.LocationId).OfType<string>().Distinct().ToList();
        var brandIds = snap.Children.Select(c => c.BrandId).OfType<string>().Distinct().ToList();

        // Independent reads. Term dates and attendance only on the internal build; brands only on the external one.
        var marks = IsExternal ? null : HomeApi.Marks(HomeToday.Iso, ids);
        var terms = IsExternal ? null : HomeApi.TermDates();
        var forms = HomeApi.MyForms();
        var locs  = locIds.Count > 0   ? HomeApi.Locations(locIds) : null;
        var brands = IsExternal && brandIds.Count > 0 ? HomeApi.Brands(brandIds) : null;
        // Only the reads actually started are awaited, so every .Result below is already complete
        // and does not block.
        await Task.WhenAll(new Task?[] { marks, terms, forms, locs, brands }.OfType<Task>());

        // A failed read leaves its part null instead of failing the fetch; null marks mean no day
        // line on any card.
        snap.Marks = marks?.Result.ValueOrDefault;
        snap.Terms = terms?.Result.ValueOrDefault;
        snap.Forms = forms.Result.ValueOrDefault?.Forms;
        // If the read fails, the empty default dictionary stays and cards fall back to the
        // no-setting text.
        if (locs?.Result.ValueOrDefault  is { } l) snap.Locations = l.ToDictionary(r => r.Id, r => r.DisplayName);
        if (brands?.Result.ValueOrDefault is { } b) snap.Brands = b.ToDictionary(r => r.Id, r => r.DisplayName);

        return (snap, null);
    }

    protected override void Render(FamilySnapshot s)
    {
        // If the snapshot's day can't be parsed, the current date is used.
        var today = HomeToday.ParseDate(s.Day) ?? HomeToday.Date;

        // The banner and the per-child day line read the same closure, so a closed day flips both.
        var closedKey = IsExternal ? null : HomeToday.ClosedReasonKey(today, s.Terms);
        SessionNote = closedKey is null ? null : Loc.T(closedKey);

        // The day argument is null on the external build or when the marks read failed.
        HomeDashboard.Fill(Children, s.Children.Select(child => new FamilyChildCard(
            child,
            IsExternal || s.Marks is null ? null : ChildDay.Of(child, s.Marks, today, closedKey is not null),
            child.LocationId is { } loc && s.Locations.TryGetValue(loc, out var name) ? name : null,
            IsExternal && child.BrandId is { } brand && s.Brands.TryGetValue(brand, out var bn) ? bn : null,
            IsExternal ? [] : WeekDay.For(child, today))));

        // Only forms that still need an answer reach the card.
        var forms = s.Forms?.Where(f => f.NeedsAction).ToList();
        // When the forms read failed, the card gets an empty list rather than keeping old items.
        Forms.Set(forms is not null ? HomeForms.Items(forms, today) : [], null);
        HasForms = forms is { Count: > 0 };
        Tiles.Clear();
        // Both flags are computed from Children and raise no change event of their own, so they
        // are notified after the refill.
        OnPropertyChanged(nameof(ShowNoChildren));
        OnPropertyChanged(nameof(HasChildren));
    }

    protected override FamilySnapshot DesignSnapshot(string state)
    {
        // "empty" has no guardian links, so nothing else is filled in.
        var snap = new FamilySnapshot();
        if (state == "empty") return snap;

        var ava = DesignChild("design-child-1", "Ava Thompson", "loc-1", "brand-1", new()
        {
            ["mon"] = (true, true), ["tue"] = (true, false), ["wed"] = (true, true),
            ["thu"] = (true, false), ["fri"] = (false, false),
        });
        var leo = DesignChild("design-child-2", "Leo Thompson", "loc-2", "brand-1", new()
        {
            ["mon"] = (false, true), ["wed"] = (false, true), ["fri"] = (false, true),
        });
        snap.Children = [ava, leo];
        // Only the external design adds a child from a second brand, so the brand line differs
        // between cards.
        if (IsExternal) snap.Children.Add(DesignChild("design-child-3", "Maya Patel", "loc-1", "brand-2", new()
        {
            ["tue"] = (true, true), ["thu"] = (true, true),
        }));
        snap.Locations = new() { ["loc-1"] = "Willow Room", ["loc-2"] = "Oak House" };
        snap.Brands = new() { ["brand-1"] = "Brightwater Nursery", ["brand-2"] = "Harbour Lane Pre-school" };
        // Arrival at 08:52 at +01:00, written with "O" as round-trip ISO 8601, e.g.
        // ...T08:52:00.0000000+01:00.
        var at = new DateTimeOffset(HomeToday.Date.ToDateTime(new(8, 52)), TimeSpan.FromHours(1));
        snap.Marks = [new() { ChildId = "design-child-1", Status = "present", TimeSlot = "am", ArrivedAt = at.ToString("O") }];
        // Deadlines are 2 and 12 days from today, so the two forms sit at different distances from
        // their due dates.
        snap.Forms = [new() { FormId = "f1", Title = "Autumn outing to Ferndale Farm", ChildName = "Ava Thompson", Deadline = HomeToday.Date.AddDays(2).ToString("yyyy-MM-dd"), Status = "open" },
                      new() { FormId = "f2", Title = "Photo permissions for the new term", ChildName = "Leo Thompson", Deadline = HomeToday.Date.AddDays(12).ToString("yyyy-MM-dd"), Status = "open" }];
        // Only the "closed" state gets term dates; every other state leaves Terms null.
        if (state == "closed")
            snap.Terms = [new() { StartDate = "2026-01-05", EndDate = "2026-01-06" }];
        return snap;
    }

    /// <summary>A design-time child whose schedule holds two flags per declared day.</summary>
    internal static HubChild DesignChild(string id, string name, string loc, string brand,
        Dictionary<string, (bool Am, bool Pm)> week)
        => new()
        {
            Id = id, DisplayName = name, Status = "active", LocationId = loc, BrandId = brand,
            Schedule = JsonSerializer.SerializeToElement(
                week.ToDictionary(k => k.Key, k => new { am = k.Value.Am, pm = k.Value.Pm })),
        };
}

/// <summary>One child on the family home grid — name, today's line, status pill and week.</summary>
public sealed class FamilyChildCard(HubChild child, ChildDay? day, string? setting, string? brand,
    IReadOnlyList<WeekDay> week)
{
    /// <summary>Display name for the card header.</summary>
    public string Name { get; } = child.Name;
    public Avatar Avatar { get; } = new(child.Name);

    /// <summary>Today's line for the child (null for external build).</summary>
    public ChildDay? Day { get; } = day;

    /// <summary>An inactive child shows a grey pill instead of today's pill.</summary>
    public Pill? Pill => IsInactive ? new Pill(Loc.T("home.family.inactive"), Tone.Neutral) : Day?.Pill;

    /// <summary>Setting display name from <c>FamilySnapshot.Locations</c>.</summary>
    public string? Setting { get; } = setting;

    /// <summary>Brand display name from <c>FamilySnapshot.Brands</c> (external build only).</summary>
    public string? Brand { get; } = brand;

    /// <summary>
    /// Always false on the internal build, where no brand is passed.
    /// </summary>
    public bool HasBrand => Brand is not null;

    public bool IsInactive { get; } = !child.IsActive;

    public IReadOnlyList<WeekDay> Week { get; } = week;

    /// <summary>
    /// Always false on the external build, which passes an empty week.
    /// </summary>
    public bool HasWeek => Week.Count > 0;

    /// <summary>
    /// Falls back to the localized no-setting text when the child has no location or its name
    /// wasn't found.
    /// </summary>
    public string DetailLine => Setting ?? Loc.T("home.family.no_setting");

    /// <summary>Opens the child's record.</summary>
    public IRelayCommand Open { get; } = OpenCommand(HomeRoutes.ChildRecord(child.Id));

    /// <summary>
    /// The command can run only while the target reports it is available.
    /// </summary>
    private static RelayCommand OpenCommand(HomeTarget target) => new(target.Go, () => target.IsAvailable);
}
