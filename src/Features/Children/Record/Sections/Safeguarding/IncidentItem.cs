using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

/// <summary>
/// One accident or incident ready to render: the body points, the copy, the parent-informed and
/// acknowledged stamps pre-formatted, and the optional photo loaded lazily.
/// </summary>
public sealed partial class IncidentItem : ObservableObject
{
    private const string KeyPrefix = "child-sec-safeguarding.";
    private readonly IReadOnlyDictionary<string, string> _names;

    public IncidentItem(IncidentRow row, IReadOnlyDictionary<string, string> names)
    {
        Row = row;
        _names = names;
        // Null lists become empty, and blank entries are dropped before translation, so the Has
        // flags count only real entries. For example, { "Bump", " " } gives one injury.
        Injuries = (row.InjuryTypes ?? new()).Where(s => !string.IsNullOrWhiteSpace(s))
                                             .Select(SafeguardingText.Injury).ToList();
        FirstAidList = (row.FirstAid ?? new()).Where(s => !string.IsNullOrWhiteSpace(s))
                                              .Select(SafeguardingText.FirstAid).ToList();
        Points = (row.BodyPoints ?? new()).ToList();
    }

    public IncidentRow Row { get; }
    public string Id => Row.Id;
    /// <summary>
    /// Any other Kind, in any case and including null, is treated as an accident.
    /// </summary>
    public bool IsIncident => string.Equals(Row.Kind, "incident", StringComparison.OrdinalIgnoreCase);

    /// <summary>"Incident" / "Accident".</summary>
    public string KindLabel => Loc.T(KeyPrefix + (IsIncident ? "incidents.kind.incident" : "incidents.kind.accident"));
    /// <summary>"#108" when there is a ref, else "".</summary>
    public string RefLabel => Row.Ref is { } r ? Loc.T("child-sec-safeguarding.incidents.ref", r) : "";
    public bool HasRef => Row.Ref is not null;
    /// <summary>"Accident · #112", or just "Accident" without a ref.</summary>
    public string Heading => HasRef ? Loc.T("child-sec-safeguarding.incidents.heading", KindLabel, RefLabel) : KindLabel;
    public string When => SafeguardingText.When(Row.HappenedAt);
    public string WhenLong => SafeguardingText.WhenLong(Row.HappenedAt);

    public IReadOnlyList<string> Injuries { get; }
    public bool HasInjuries => Injuries.Count > 0;
    public IReadOnlyList<string> FirstAidList { get; }
    public bool HasFirstAid => FirstAidList.Count > 0;
    public string FirstAidText => string.Join(", ", FirstAidList);

    /// <summary>"Bump, Graze" — else the first aid given, else a "nothing listed" line.</summary>
    public string Summary => HasInjuries
        ? SafeguardingText.Join(Injuries)
        : HasFirstAid
            ? Loc.T("child-sec-safeguarding.incidents.first_aid_inline", FirstAidText)
            : Loc.T("child-sec-safeguarding.incidents.nothing_listed");

    // --- What happened ---------------------------------------------------------

    public string? Description
        => string.IsNullOrWhiteSpace(Row.Description) ? null : Row.Description!.Trim();
    public bool HasDescription => Description is not null;
    /// <summary>
    /// First aid alone does not count; the "what happened" part needs injuries or a description.
    /// </summary>
    public bool HasWhat => HasInjuries || HasDescription;

    public IReadOnlyList<BodyPoint> Points { get; }
    public bool HasPoints => Points.Count > 0;

    /// <summary>"3 marks" under the body.</summary>
    public string PointsCaption => SafeguardingText.Count(Points.Count, "incidents.marks");

    // --- The optional photo ------------------------------------------------------

    public bool HasPhoto => !string.IsNullOrWhiteSpace(Row.PhotoUrl);

    /// <summary>
    /// IsPhotoLoading derives from both photo fields, so each one raises it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPhotoLoading))]
    private Bitmap? _photo;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPhotoLoading))]
    private bool _photoFailed;

    /// <summary>True while a photo is expected but has neither arrived nor given up.</summary>
    public bool IsPhotoLoading => HasPhoto && Photo is null && !PhotoFailed;

    /// <summary>
    /// Set before the await, so a second EnsurePhoto during the load does not start another fetch.
    /// </summary>
    private bool _photoRequested;

    /// <summary>Fetch the optional photo the first time this incident is opened.</summary>
    public async void EnsurePhoto()
    {
        if (_photoRequested || !HasPhoto) return;
        _photoRequested = true;
        var bitmap = await SafeguardingImages.LoadAsync(Row.PhotoUrl);
        Photo = bitmap;
        // A null bitmap counts as failure, which ends the loading state without a photo.
        PhotoFailed = bitmap is null;
    }

    // --- Parent informed / acknowledged — the stamps ----------------------------

    private static bool ParentView => SafeguardingViewer.IsParentView;

    /// <summary>A parent has seen it.</summary>
    public bool IsAcknowledged => Row.ParentAckAt is not null;

    /// <summary>"Informed by telephone at 2:30 pm" — the footer line on the body map card.</summary>
    public string InformedText
    {
        get
        {
            // The method is translated first, then lowercased with the app culture so it reads
            // mid-sentence. For example, "By telephone" becomes "by telephone".
            var method = string.IsNullOrWhiteSpace(Row.ParentInformedMethod)
                ? null : SafeguardingText.Informed(Row.ParentInformedMethod).ToLower(Core.Formats.Culture);
            // "you" or "family" becomes part of the resource key, so each audience has its own
            // wording.
            var who = ParentView ? "you" : "family";
            // Four cases. Time and method. Time only. Method without a time, which reads as a
            // planned telling. Neither.
            return Row.ParentInformedAt is { } at
                ? method is not null
                    ? Loc.T("child-sec-safeguarding.incidents.informed." + who + ".method_at",
                            method, SafeguardingText.When(at))
                    : Loc.T("child-sec-safeguarding.incidents.informed." + who + ".at", SafeguardingText.When(at))
                : method is not null
                    ? Loc.T("child-sec-safeguarding.incidents.informed." + who + ".planned", method)
                    : Loc.T("child-sec-safeguarding.incidents.informed." + who + ".none");
        }
    }

    /// <summary>
    /// Formats ParentAckAt even when it is null; StatusTip uses this only for acknowledged rows.
    /// </summary>
    public string AckText => ParentView
        ? Loc.T("child-sec-safeguarding.incidents.ack.you", SafeguardingText.When(Row.ParentAckAt))
        : Loc.T("child-sec-safeguarding.incidents.ack.family", SafeguardingText.When(Row.ParentAckAt));

    public string AwaitingText => ParentView
        ? Loc.T("child-sec-safeguarding.incidents.ack.prompt")
        : Loc.T("child-sec-safeguarding.incidents.ack.awaiting");

    /// <summary>
    /// The state pill at the top of the card: seen / new for a parent, family seen / not
    /// seen for staff.
    /// </summary>
    public string StatusLabel => Loc.T(KeyPrefix + (IsAcknowledged
        ? (ParentView ? "incidents.status.seen" : "incidents.status.family_seen")
        : (ParentView ? "incidents.status.new" : "incidents.status.family_not_seen")));

    /// <summary>Tooltip form of the same information — who acknowledged it, or who hasn't.</summary>
    public string StatusTip => IsAcknowledged ? AckText : AwaitingText;

    /// <summary>
    /// Parent "New" — teal rather than a warning colour. Colour reads off these bools, not
    /// <see cref="StatusLabel"/>, so styling never depends on a translatable string.
    /// </summary>
    public bool StatusTeal => ParentView && !IsAcknowledged;
    /// <summary>Staff "Awaiting" — the warn-coloured pill.</summary>
    public bool StatusWarn => !ParentView && !IsAcknowledged;
    /// <summary>
    /// A parent's seen row sets none of the three colour flags.
    /// </summary>
    public bool StatusOk => !ParentView && IsAcknowledged;

    /// <summary>Who logged it and who witnessed it — staff-only names.</summary>
    public string? PeopleText
    {
        get
        {
            // Names are built only for a staff viewer, whatever _names holds.
            if (!SafeguardingViewer.IsStaffView) return null;
            var by = SafeguardingNames.NameFor(Row.StaffId, _names);
            var wit = SafeguardingNames.NameFor(Row.WitnessId, _names);
            // A missing name drops that half of the line. With both missing, null hides the line
            // through HasPeople.
            return (by, wit) switch
            {
                (not null, not null) => Loc.T("child-sec-safeguarding.incidents.people.both", by, wit),
                (not null, null) => Loc.T("child-sec-safeguarding.incidents.people.by", by),
                (null, not null) => Loc.T("child-sec-safeguarding.incidents.people.witness", wit),
                _ => null,
            };
        }
    }

    public bool HasPeople => PeopleText is not null;
}
