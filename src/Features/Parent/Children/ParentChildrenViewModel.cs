/*
 * Loads a parent's linked children and builds one card per child from today's attendance marks,
 * today's morning notes, incident reports not yet acknowledged and location names. LoadAsync reads
 * the links first, then starts the other reads together and waits for all of them. A read that
 * fails only leaves its rows null, so the cards are built from whatever did arrive. Done marks the
 * page as loaded and re-announces the properties that are computed from Cards.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Features.Home;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Parent.Children;

/// <summary>The colour a card's status takes.</summary>
public enum PcTone { Neutral, Teal, Ok, Warn, Err }

/// <summary>One of today's <c>attendance</c> rows of a child.</summary>
public sealed class PcAttendance
{
    [JsonPropertyName("child_id")] public string ChildId { get; set; } = "";
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("arrived_at")] public DateTimeOffset? ArrivedAt { get; set; }
    [JsonPropertyName("departed_at")] public DateTimeOffset? DepartedAt { get; set; }
}

/// <summary>Today's <c>morning_notes</c> row of a child: what the parent told the setting.</summary>
public sealed class PcMorningNote
{
    [JsonPropertyName("child_id")] public string ChildId { get; set; } = "";
    [JsonPropertyName("note")] public string? Note { get; set; }
}

/// <summary>A <c>child_incidents</c> row: an incident or accident report.</summary>
public sealed class PcIncident
{
    [JsonPropertyName("child_id")] public string ChildId { get; set; } = "";
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("happened_at")] public DateTimeOffset? HappenedAt { get; set; }
    [JsonPropertyName("parent_ack_at")] public DateTimeOffset? ParentAckAt { get; set; }
}

/// <summary>
/// A parent's children as cards: today's attendance, the morning-note prompt, reports waiting
/// to be acknowledged and the photo. Opened from the parent home.
/// </summary>
[NavFeature("parent-children", TitleKey = "parent-children.title", Icon = "HumanChild",
    Section = NavSection.Children, Roles = ["parent"], Hidden = true)]
public sealed partial class ParentChildrenViewModel : PageViewModel
{
    /// <summary>
    /// Set only by Done. It keeps the empty state hidden until a load has finished, so the page
    /// does not claim there are no children while the first load is running.
    /// </summary>
    private bool _loaded;

    protected override string TitleKey => "parent-children.title";

    public ObservableCollection<PcChildCard> Cards { get; } = [];
    public bool HasCards => Cards.Count > 0;
    /// <summary>
    /// A failed link read sets ErrorMessage, so the error shows instead of the empty state.
    /// </summary>
    public bool ShowEmptyState => _loaded && Cards.Count == 0 && ErrorMessage is null;
    public string Summary => Loc.T(Cards.Count == 1 ? "parent-children.summary_one" : "parent-children.summary", Cards.Count);

    protected override async Task LoadAsync()
    {
        ErrorMessage = null;
        // With no signed-in user the method returns before Done, so _loaded stays false and
        // neither the empty state nor a summary change is announced.
        if (Auth.UserId is not { Length: > 0 } uid) return;
        var links = await HomeApi.MyChildren(uid);
        if (links.ValueOrDefault is not { } linked)
        {
            ErrorMessage = links.ErrorMessage;
            Done();
            return;
        }
        // A child reached through several link rows appears once: grouped by Id with the first
        // kept, then ordered by name ignoring case. Links whose Child is null are dropped by
        // OfType.
        var children = linked.Select(l => l.Child).OfType<Models.HubChild>().GroupBy(c => c.Id).Select(g => g.First())
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var today = HomeToday.Date;
        // Escaped ids joined for the in.(…) filters; ids a and b give child_id=in.(a,b).
        var ids = string.Join(',', children.Select(c => Uri.EscapeDataString(c.Id)));
        var locIds = children.Select(c => c.LocationId).OfType<string>().Distinct().ToList();

        Task<ApiResult<List<PcAttendance>>>? marks = null;
        Task<ApiResult<List<PcMorningNote>>>? notes = null;
        Task<ApiResult<List<PcIncident>>>? incidents = null;
        // With no children the three reads are not sent, because an empty in.() list would be sent
        // otherwise. Their tasks stay null.
        if (children.Count > 0)
        {
            marks = Api.GetAsync<List<PcAttendance>>(
                $"attendance?select=child_id,status,arrived_at,departed_at&date=eq.{HomeToday.Iso}&child_id=in.({ids})");
            notes = Api.GetAsync<List<PcMorningNote>>(
                $"morning_notes?select=child_id,note&date=eq.{HomeToday.Iso}&child_id=in.({ids})");
            incidents = Api.GetAsync<List<PcIncident>>(
                $"child_incidents?select=child_id,kind,happened_at,parent_ack_at&child_id=in.({ids})&parent_ack_at=is.null");
        }
        var locs = locIds.Count > 0 ? HomeApi.Locations(locIds) : null;
        // OfType drops the tasks that were never started, so only real reads are awaited. The
        // .Result reads below run after this and do not block.
        await Task.WhenAll(new Task?[] { marks, notes, incidents, locs }.OfType<Task>());

        // A failed or skipped location read gives an empty map, so cards get a null place name
        // instead of the load stopping.
        var places = locs?.Result.ValueOrDefault?.ToDictionary(r => r.Id, r => r.DisplayName) ?? [];
        var markRows = marks?.Result.ValueOrDefault;
        var noteRows = notes?.Result.ValueOrDefault;
        var incidentRows = incidents?.Result.ValueOrDefault;

        // The old cards are cleared only after every read has finished, so they stay on screen
        // during a reload.
        Cards.Clear();
        foreach (var c in children)
            Cards.Add(new PcChildCard(c,
                c.LocationId is { } l && places.TryGetValue(l, out var place) ? place : null,
                today,
                markRows?.Where(m => m.ChildId == c.Id).ToList(),
                noteRows?.FirstOrDefault(n => n.ChildId == c.Id),
                noteRows is not null,
                incidentRows?.Where(i => i.ChildId == c.Id).ToList()));
        Done();
    }

    /// <summary>
    /// HasCards, ShowEmptyState and Summary are computed, and changing Cards alone does not
    /// announce them. Both the error path and the success path come through here.
    /// </summary>
    private void Done()
    {
        _loaded = true;
        OnPropertyChanged(nameof(HasCards));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(Summary));
    }
}
