/*
 * Builds the read-only view model behind one child's card. Everything is derived once in the
 * constructor from the child record, today's schedule, attendance marks, the morning note and
 * incidents. The status fields are set by a priority chain through SetStatus and raise no change
 * notifications, so a card reflects the data it was built with. Only Photo changes later: the
 * constructor starts a background load whose result is posted to the UI thread, which also raises
 * HasPhoto.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;
using Material.Icons;
using System.Text.Json;

namespace ZalvoVo.Desktop.Features.Parent.Children;

public sealed partial class PcChildCard : ObservableObject {
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPhoto))]
    private Bitmap? _photo;

    public string StatusTitle { get; private set; } = "";
    public string StatusDetail { get; private set; } = "";

    public PcChildCard(HubChild child, string setting, DateOnly today, List<PcAttendance>? marks,
        PcMorningNote? note, bool notesKnown, List<PcIncident>? incidents) {
        Id = child.Id;
        Name = child.Name;
        // Takes the first space-separated word of the name; a blank name falls back to the whole
        // name.
        FirstName = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Name;
        Initials = child.Initials;
        Setting = setting ?? Loc.T("parent-children.no_setting");
        IsInactive = !child.IsActive;

        var (am, pm) = Sessions(child.Schedule, today);
        bool expected = am || pm;
        var dayMarks = marks ?? new List<PcAttendance>();
        // Earliest arrival across the day's marks. With no arrivals, DefaultIfEmpty yields
        // default(DateTimeOffset), which the status texts test for.
        DateTimeOffset arrived = dayMarks.Where(m => m.ArrivedAt != null).Select(m => m.ArrivedAt!.Value).DefaultIfEmpty().Min();
        var departed = dayMarks.Where(m => m.DepartedAt != null).Select(m => m.DepartedAt!.Value).ToList();
        // True when a present or late mark has an arrival but no departure, meaning the child is
        // still checked in.
        bool arrivedOpen = dayMarks.Any(m => m.ArrivedAt != null && m.DepartedAt == null
            && m.Status is "present" or "late");
        bool isLate = dayMarks.Any(m => m.Status == "late");
        bool isPresent = dayMarks.Any(m => m.Status is "present" or "late");

        // The first matching case wins: inactive, then null marks (unknown, which is distinct from
        // an empty list), then gone home, then present, then all-absent, then expected by
        // schedule, else not due. For example, one present mark that arrived 08:05 and departed
        // 15:30 shows home at 15:30, with the 08:05 arrival as detail.
        if (IsInactive)
            SetStatus(PcTone.Neutral, MaterialIconKind.Archive, Loc.T("parent-children.status.inactive"),
                Loc.T("parent-children.status.inactive_detail"));
        else if (marks == null)
            SetStatus(PcTone.Neutral, MaterialIconKind.CloudOffOutline, Loc.T("parent-children.status.unknown"),
                Loc.T("parent-children.status.unknown_detail"));
        else if (isPresent && !arrivedOpen && departed.Count > 0)
            SetStatus(PcTone.Neutral, MaterialIconKind.HomeVariant,
                Loc.T("parent-children.status.home_at", Formats.Time(departed.Max())),
                arrived != default ? Loc.T("parent-children.status.arrived_detail", Formats.Time(arrived)) : "");
        else if (isPresent)
            SetStatus(isLate ? PcTone.Warn : PcTone.Ok, MaterialIconKind.PhoneClassic,
                arrived != default ? Loc.T("parent-children.status.arrived_at", Formats.Time(arrived)) : Loc.T("parent-children.status.arrived"),
                isLate ? Loc.T("parent-children.status.late_detail") : SessionsText(am, pm));
        else if (dayMarks.Count > 0 && dayMarks.All(a => a.Status == "absent"))
            SetStatus(PcTone.Warn, MaterialIconKind.EmailAlert, Loc.T("parent-children.status.absent"),
                Loc.T("parent-children.status.absent_detail"));
        else if (expected)
            SetStatus(PcTone.Teal, MaterialIconKind.ClockCheckOutline, Loc.T("parent-children.status.expected"), SessionsText(am, pm));
        else
            SetStatus(PcTone.Neutral, MaterialIconKind.WeatherNight, Loc.T("parent-children.status.not_due"),
                Loc.T("parent-children.status.not_due_detail"));

        HasNote = note != null;
        // The prompt shows only when notes were loaded, the child is active and due today, and no
        // note exists. The done state shows whenever notes were loaded and a note exists, even for
        // an inactive child.
        ShowNotePrompt = notesKnown && !IsInactive && expected && note == null;
        ShowNoteDone = notesKnown && note != null;
        NotePromptBody = Loc.T("parent-children.note.prompt_body", FirstName);
        NoteDoneBody = !string.IsNullOrWhiteSpace(note?.Note) ? note!.Note!.Trim() : Loc.T("parent-children.note.done_body");

        // Only incidents without a parent acknowledgement count. They are sorted newest first, so
        // index 0 supplies the kind and time used below.
        var unseen = (incidents ?? new List<PcIncident>()).Where(i => i.ParentAckAt == null)
            .OrderByDescending(i => i.HappenedAt).ToList();
        UnseenCount = unseen.Count;
        ShowIncidents = UnseenCount > 0;
        // A single unseen item is titled by its kind, and any kind other than incident
        // (case-insensitive) is treated as an accident. Zero or several items use the count
        // instead.
        IncidentTitle = UnseenCount == 1
            ? Loc.T(string.Equals(unseen[0].Kind, "incident", StringComparison.OrdinalIgnoreCase) ? "parent-children.incidents.one_incident" : "parent-children.incidents.one_accident")
            : Loc.T("parent-children.incidents.many", UnseenCount);
        IncidentDetail = unseen.FirstOrDefault()?.HappenedAt is { } happened ? Loc.T("parent-children.incidents.when", Formats.DateAndTime(happened)) : Loc.T("parent-children.incidents.body");
        OpenLabel = Loc.T("parent-children.open", FirstName);
        // Not awaited, so construction returns before the photo arrives.
        LoadPhotoAsync(child.PhotoUrl);
    }

    public string Id { get; }
    public string Name { get; }
    public string FirstName { get; }
    public string Initials { get; }
    public string Setting { get; }
    public bool IsInactive { get; }
    public bool HasPhoto => Photo != null;
    public bool HasStatusDetail => StatusDetail.Length > 0;
    public MaterialIconKind StatusIcon { get; private set; }
    public bool ToneOk { get; private set; }
    public bool ToneWarn { get; private set; }
    public bool ToneErr { get; private set; }
    public bool ToneTeal { get; private set; }
    public bool ToneNeutral { get; private set; }
    public bool HasNote { get; }
    public bool ShowNotePrompt { get; }
    public bool ShowNoteDone { get; }
    public string NotePromptBody { get; }
    public string NoteDoneBody { get; }
    public int UnseenCount { get; }
    public bool ShowIncidents { get; }
    public string IncidentTitle { get; }
    public string IncidentDetail { get; }
    public string OpenLabel { get; }

    [RelayCommand] void Open() => Svc.Nav.Open("child-record", Id);

    /// <summary>
    /// Exactly one tone flag ends up true, so views can bind one style per tone.
    /// </summary>
    void SetStatus(PcTone tone, MaterialIconKind icon, string title, string detail) {
        StatusIcon = icon; StatusTitle = title; StatusDetail = detail;
        ToneOk = tone == PcTone.Ok; ToneWarn = tone == PcTone.Warn; ToneErr = tone == PcTone.Err;
        ToneTeal = tone == PcTone.Teal; ToneNeutral = tone == PcTone.Neutral;
    }

    async Task LoadPhotoAsync(string? url) {
        // Design mode and blank URLs skip loading. A null result leaves Photo unset, so HasPhoto
        // stays false.
        if (PageViewModel.DesignMode || string.IsNullOrWhiteSpace(url)) return;
        var bmp = await PcPhotos.LoadAsync(url);
        // The assignment is posted to the UI thread so that the property change is raised there.
        if (bmp != null) Dispatcher.UIThread.Post(() => Photo = bmp);
    }

    static string SessionsText(bool am, bool pm) => (am, pm) switch {
        (true, true) => Loc.T("parent-children.session.all_day"),
        (true, false) => Loc.T("parent-children.session.morning"),
        (false, true) => Loc.T("parent-children.session.afternoon"),
        _ => ""
    };

    /// <summary>This child's morning / afternoon for the given day of week.</summary>
    static (bool am, bool pm) Sessions(JsonElement? schedule, DateOnly day) {
        // Only a JSON literal true counts; strings, numbers or a missing key read as false.
        bool True(JsonElement o, string k) => o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.True;
        string? key = day.DayOfWeek switch {
            DayOfWeek.Monday => "mon", DayOfWeek.Tuesday => "tue", DayOfWeek.Wednesday => "wed",
            DayOfWeek.Thursday => "thu", DayOfWeek.Friday => "fri", _ => null
        };
        // Weekends, a schedule that is missing or not an object, or a day entry that is not an
        // object all mean no sessions.
        if (key == null || schedule is not { ValueKind: JsonValueKind.Object } s) return (false, false);
        if (!s.TryGetProperty(key, out var d) || d.ValueKind != JsonValueKind.Object) return (false, false);
        return (True(d, "am"), True(d, "pm"));
    }
}
