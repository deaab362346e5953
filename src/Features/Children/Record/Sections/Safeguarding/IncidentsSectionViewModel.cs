using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

/// <summary>
/// Incidents — accidents and incidents with their body-map marks.
///
/// For a family this section is also where an accident gets *acknowledged*: tapping
/// "I've seen this" records that this parent has looked at it. Acknowledging never
/// changes the record itself.
/// </summary>
[ChildRecordSection("incidents", Order = 40)]
public sealed partial class IncidentsSectionViewModel : SafeguardingSection
{
    /// <summary>All loaded rows; the page binds one at a time through <see cref="Selected"/>.</summary>
    public ObservableCollection<IncidentItem> Items { get; } = new();

    /// <summary>
    /// Changing Selected re-raises every acknowledgement flag and re-checks whether Acknowledge can
    /// run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(ShowAckButton),
                              nameof(ShowAckDone), nameof(ShowAwaiting))]
    [NotifyCanExecuteChangedFor(nameof(AcknowledgeCommand))]
    private IncidentItem? _selected;

    /// <summary>
    /// AckBusy feeds CanExecute, so the button is disabled while a request is in flight and a
    /// second tap cannot send another.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AcknowledgeCommand))]
    private bool _ackBusy;

    [ObservableProperty]
    private string? _ackError;

    /// <summary>
    /// Staff names keyed by id. It starts empty so row lookups still work before the directory
    /// answers, or when names are not shown at all.
    /// </summary>
    private IReadOnlyDictionary<string, string> _names = new Dictionary<string, string>();

    public override string TitleKey => "child-sec-safeguarding.incidents.title";
    public override bool HasItems => Items.Count > 0;

    /// <summary>Anyone with a row selected sees the detail panel.</summary>
    public bool HasSelection => Selected is not null;

    /// <summary>Only a parent acknowledges — an admin is reviewing, not reporting.</summary>
    public bool CanAcknowledgeHere => SafeguardingViewer.CanAcknowledge;

    /// <summary>
    /// The button belongs on incidents still waiting for an acknowledgement. Once it is
    /// done, a quiet "Seen" stamp shows instead. Hidden entirely when nothing is selected.
    /// </summary>
    public bool ShowAckButton => CanAcknowledgeHere && Selected is { IsAcknowledged: false };
    /// <summary>
    /// Not gated on CanAcknowledgeHere, so staff also see the seen or awaiting state.
    /// </summary>
    public bool ShowAckDone => Selected is { IsAcknowledged: true };
    public bool ShowAwaiting => Selected is { IsAcknowledged: false };

    /// <summary>Incidents the family has not acknowledged — drives the header pill.</summary>
    public int UnseenCount => Items.Count(i => !i.IsAcknowledged);
    public bool HasUnseen => UnseenCount > 0;
    public string UnseenPill => IsParentView
        ? Loc.T("child-sec-safeguarding.incidents.new_count", UnseenCount)
        : Loc.T("child-sec-safeguarding.incidents.awaiting_count", UnseenCount);

    /// <summary>"Incidents · 3" in the section header, via the shared counter seam.</summary>
    public string CountText => SafeguardingText.Count(Items.Count, "incidents.count");

    /// <summary>The feed is capped at 50 rows; at the ceiling the page says so.</summary>
    public bool IsAtLimit => Items.Count >= SafeguardingApi.Limit;
    public string LimitText => Loc.T("child-sec-safeguarding.incidents.limit", SafeguardingApi.Limit);

    /// <summary>Parent subtitle when something is unseen, otherwise the plain one.</summary>
    public string Subtitle => IsParentView && HasUnseen
        ? Loc.T("child-sec-safeguarding.incidents.subtitle_unseen")
        : Loc.T("child-sec-safeguarding.incidents.subtitle");

    /// <summary>Listing column header: "you" for a parent, "family" for staff.</summary>
    public string FamilyColumn => IsParentView
        ? Loc.T("child-sec-safeguarding.incidents.col.you")
        : Loc.T("child-sec-safeguarding.incidents.col.family");

    protected override async Task<string?> FetchAsync()
    {
        // The directory load starts before the rows are awaited, so both requests run at once. It
        // is null when this viewer is not shown staff names.
        var namesTask = SafeguardingViewer.ShowsStaffNames ? SafeguardingNames.LoadAsync() : null;
        var result = await SafeguardingApi.IncidentsAsync(ChildId);
        if (result is not ApiResult<List<IncidentRow>>.Ok ok)
            return result.ErrorMessage ?? Loc.T("child-sec-safeguarding.incidents.load_failed");

        // If the directory has already answered, the first Apply uses the names and no second pass
        // is needed.
        if (namesTask is { IsCompletedSuccessfully: true })
            _names = namesTask.Result;

        // Rows render now. Names still pending are applied below by rebuilding the same rows.
        Apply(ok.Value);

        // Names follow once the directory answers, without holding the rows hostage.
        if (namesTask is not null && !namesTask.IsCompleted)
        {
            var names = await namesTask;
            // An empty directory answer leaves the rows as they are, rather than rebuilding them
            // with no names.
            if (names.Count > 0)
            {
                _names = names;
                Apply(ok.Value);
            }
        }
        return null;
    }

    private void Apply(IEnumerable<IncidentRow> rows)
    {
        // Every Apply builds new IncidentItem objects, so the selection is carried over by Id, not
        // by reference.
        var keep = Selected?.Id;
        Items.Clear();
        foreach (var r in rows)
        {
            var i = new IncidentItem(r, _names);
            Items.Add(i);
        }

        var target = Items.FirstOrDefault(i => i.Id == keep);
        // Fallback order: the previously selected Id, then for a parent the first unacknowledged
        // incident, then the first row. The result is null only when the list is empty.
        if (target is null && IsParentView) target = Items.FirstOrDefault(i => !i.IsAcknowledged);
        target ??= Items.FirstOrDefault();
        // This runs OnSelectedChanged, which clears the error and starts the photo load for the
        // new item.
        Selected = target;
        // Counts and labels derived from Items do not notify on their own, so they are raised
        // after the rebuild.
        ItemsChanged();
    }

    partial void OnSelectedChanged(IncidentItem? value)
    {
        // An error from a previous incident must not show on the newly selected one.
        AckError = null;
        // The photo is fetched on first selection only; later calls do nothing.
        value?.EnsurePhoto();
    }

    protected override void ItemsChanged()
    {
        base.ItemsChanged();
        OnPropertyChanged(nameof(UnseenCount));
        OnPropertyChanged(nameof(HasUnseen));
        OnPropertyChanged(nameof(UnseenPill));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(IsAtLimit));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(ShowAckButton));
        OnPropertyChanged(nameof(ShowAckDone));
        OnPropertyChanged(nameof(ShowAwaiting));
        OnPropertyChanged(nameof(LimitText));
    }

    /// <summary>
    /// The same test that shows the button, plus no request in flight.
    /// </summary>
    private bool CanAcknowledge() => !AckBusy && ShowAckButton;

    /// <summary>
    /// Records that this parent has seen the incident. Only the one acknowledgement per
    /// incident: an already acknowledged one is left alone. The feed reloads, so the
    /// page's done state reflects what was just recorded.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAcknowledge))]
    private async Task Acknowledge()
    {
        // Captured once, so a selection change during the await cannot redirect the
        // acknowledgement.
        var item = Selected;
        if (item is null || item.IsAcknowledged || !SafeguardingViewer.CanAcknowledge) return;
        AckBusy = true;
        AckError = null;

        try
        {
            // Design: pretend this parent has now read it, so the design view shows the
            // state the real tap leads to.
            if (PageViewModel.DesignMode)
            {
                // Design mode stamps the row locally and rebuilds from the same rows; Apply keeps
                // the selection by Id.
                item.Row.ParentAckAt = DateTimeOffset.UtcNow;
                Apply(Items.Select(i => i.Row).ToList());
                return;
            }

            var result = await SafeguardingApi.AcknowledgeIncidentAsync(item.Id);
            // Only an Error result stops here. The message stays until the next attempt or a
            // selection change.
            if (result is ApiResult<bool>.Error e)
            {
                AckError = e.Message;
                return;
            }

            Svc.Toast?.Show(Loc.T("child-sec-safeguarding.incidents.ack.done_toast"),
                            Core.Ui.ToastKind.Success);
            // The reload brings the stamp as the server recorded it, rather than setting
            // ParentAckAt locally.
            await ReloadAsync();
        }
        finally
        {
            // In finally, so the command is enabled again even when the call or the reload throws.
            AckBusy = false;
        }
    }

    /// <summary>
    /// Design rows: an unacknowledged accident with two marks and a planned in-person
    /// telling, a phone-informed bite the family has acknowledged, and an older
    /// acknowledged bump.
    /// </summary>
    protected override void FillDesign()
    {
        // An empty map still lets name lookups run when no design names exist.
        _names = SafeguardingNames.DesignNames ?? new Dictionary<string, string>();

        Apply(new[]
        {
            new IncidentRow
            {
                Id = "i-112", Ref = 112, Kind = "accident",
                BodyPoints = new() { new BodyPoint(0.385, 0.625), new BodyPoint(0.872, 0.452) },
                InjuryTypes = new() { "Bump", "Graze" },
                FirstAid = new() { "Ice pack", "Antiseptic wipe" },
                Description = "Slipped on the wet decking by the water tray and knocked her right knee. "
                            + "Small graze to the left palm where she put her hand out. Settled quickly "
                            + "with a cuddle and went back to play.",
                HappenedAt = DesignAt(0, 10, 42),
                ParentInformedMethod = "In person",
                StaffId = Priya, WitnessId = Oliver,
            },
            new IncidentRow
            {
                Id = "i-108", Ref = 108, Kind = "incident",
                BodyPoints = new() { new BodyPoint(0.29, 0.25) },
                InjuryTypes = new() { "Bite" },
                FirstAid = new() { "Cold compress", "Observation" },
                Description = "Bitten on the upper arm by another child during a disagreement over the scooter. Skin not broken.",
                HappenedAt = DesignAt(6, 14, 5),
                ParentInformedMethod = "By telephone",
                ParentInformedAt = DesignAt(6, 14, 30),
                ParentAckAt = DesignAt(6, 17, 12),
                ParentAckBy = "p-1",
                StaffId = Leah, WitnessId = Me,
            },
            new IncidentRow
            {
                Id = "i-097", Ref = 97, Kind = "accident",
                BodyPoints = new() { new BodyPoint(0.50, 0.07) },
                InjuryTypes = new() { "Bump" },
                FirstAid = new() { "Ice pack" },
                Description = "Stood up under the craft table and bumped the top of his head.",
                HappenedAt = DesignAt(19, 11, 20),
                ParentInformedMethod = "In person",
                ParentInformedAt = DesignAt(19, 16, 45),
                ParentAckAt = DesignAt(19, 18, 2),
                StaffId = Sam, WitnessId = Priya,
            },
        });

        // A parent opens the page on an incident they have not seen (the "Awaiting" spread).
        if (IsParentView) Selected = Items.FirstOrDefault();
    }
}
