using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

/// One yes/no from the consent catalogue. It owns no answer — the page is their one source of
/// truth — it only projects the catalogue row, and reports back when the user flips the switch.
public sealed partial class ConsentItem : ObservableObject
{
    private readonly Action<ConsentItem, bool> _answer;
    private bool _applying;

    public ConsentItem(string kind, bool canEdit, Action<ConsentItem, bool> answer)
    {
        Kind = kind;
        CanEdit = canEdit;
        _answer = answer;
    }

    /// Fixed keys from ConsentKinds, never a free string.
    public string Kind { get; }

    /// Whether this user may answer; without it the answers are only shown.
    public bool CanEdit { get; }

    /// Question and description come from the localisation keys for the kind.
    public string Question => Loc.T("child-sec-care.consent." + Kind);
    public string Detail => Loc.T("child-sec-care.consent." + Kind + ".detail");

    /// The row it's showing, or null before the first one lands.
    public ChildConsentRow? Answer { get; private set; }

    /// <summary>
    /// A busy item can't be toggled even by an editor. IsBusy raises this when it changes.
    /// </summary>
    public bool CanToggle => CanEdit && !IsBusy;

    [ObservableProperty]
    private bool _isOn;

    /// <summary>
    /// The arms are ordered: a refused row with a passed date still reads No, not Expired.
    /// </summary>
    public ConsentState State => Answer switch
    {
        null => ConsentState.Unanswered,
        { Granted: false } => ConsentState.No,
        { Expired: true } => ConsentState.Expired,
        _ => ConsentState.Yes,
    };

    /// No row for it yet: nobody has answered, and the switch is the clear way to give one.
    public bool IsUnanswered => State == ConsentState.Unanswered;

    /// A row that says no.
    public bool IsNo => State == ConsentState.No;

    /// Given until a date that has since passed: a prompt for a renewal, not a No and not a Yes.
    public bool IsExpired => State == ConsentState.Expired;

    public bool IsYes => State == ConsentState.Yes;

    /// The plain answer, one wording per state.
    public string StateText => State switch
    {
        ConsentState.Yes => Loc.T("child-sec-care.consent.state.yes"),
        ConsentState.Expired => Loc.T("child-sec-care.consent.state.expired"),
        ConsentState.No => Loc.T("child-sec-care.consent.state.no"),
        _ => Loc.T("child-sec-care.consent.state.unanswered"),
    };

    /// Dated answers print their date, worded by whether it has passed or is close; an unanswered
    /// one says it counts as a no.
    public string? DateText => Answer?.Expiry is { } day
            ? IsExpired
                ? Loc.T("child-sec-care.consent.ran_out", CareClock.ShortDay(day))
                : IsYes && Answer!.ExpiringSoon
                    ? Loc.T("child-sec-care.consent.runs_out", CareClock.ShortDay(day))
                    : IsYes ? Loc.T("child-sec-care.consent.until", CareClock.ShortDay(day)) : null
        : IsUnanswered ? Loc.T("child-sec-care.consent.counts_as_no") : null;

    public bool HasDateText => DateText is not null;

    /// <summary>
    /// IsYes implies a row exists, so Answer is set when it's dereferenced.
    /// </summary>
    public bool DateIsWarn => IsExpired || (IsYes && Answer!.ExpiringSoon);

    /// <summary>
    /// A note that is blank or only whitespace counts as none; otherwise it is shown trimmed.
    /// </summary>
    public string? Note => string.IsNullOrWhiteSpace(Answer?.Note) ? null : Answer!.Note!.Trim();

    public bool HasNote => Note is not null;

    /// Says what flipping the switch does next.
    public string ToggleTip => IsOn ? Loc.T("child-sec-care.consent.toggle_off_tip") : Loc.T("child-sec-care.consent.toggle_on_tip");

    /// Paints a saved answer, switch included, without reporting it back as the user's own flip.
    public void Apply(ChildConsentRow? answer)
    {
        Answer = answer;
        _applying = true;
        try
        {
            // The switch is on only for a row whose Live is true; no row means off.
            IsOn = answer?.Live ?? false;
        }
        finally
        {
            _applying = false;
        }
        // These are computed properties with no change events of their own, so each is raised
        // here. Any new property derived from Answer has to join this list.
        foreach (var name in new[] { nameof(Answer), nameof(State), nameof(IsYes), nameof(IsExpired), nameof(IsNo),
            nameof(IsUnanswered), nameof(StateText), nameof(DateText), nameof(HasDateText),
            nameof(DateIsWarn), nameof(Note), nameof(HasNote), nameof(ToggleTip) }) OnPropertyChanged(name);
    }

    partial void OnIsOnChanged(bool value)
    {
        // Raised on every change, including those made by Apply, so the tip always matches the
        // switch.
        OnPropertyChanged(nameof(ToggleTip));
        // Apply sets IsOn, which lands here. Without the flag, loading a saved answer would be
        // reported as the user's flip. Users who can't edit never report.
        if (_applying || !CanEdit) return;
        _answer(this, value);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle))]
    private bool _isBusy;
}
