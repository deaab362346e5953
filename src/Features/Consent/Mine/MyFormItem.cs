using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Consent.Mine;

/// <summary>
/// One letter in the user's inbox — a parent form, or (with kids in view) one row of a combined
/// letter. Holds the decoded <see cref="MyConsentForm"/>, the signing draft (name +
/// ink), and the small presentation details the list and the open form both lean on.
/// </summary>
public sealed partial class MyFormItem : ObservableObject
{
    private readonly MyFormsViewModel _owner;

    public MyFormItem(MyConsentForm form, MyFormsViewModel owner, string defaultSignatureName)
    {
        Form = form;
        _owner = owner;
        // This writes the backing field directly, so no change notifications fire during
        // construction.
        _signatureName = defaultSignatureName;
    }

    public MyConsentForm Form { get; }

    public string FormId => Form.FormId;

    /// <summary>The letter's title — falls back to a neutral placeholder for a title-less form.</summary>
    public string Title =>
        !string.IsNullOrWhiteSpace(Form.Title) ? Form.Title.Trim() : Loc.T("consent-mine.untitled");

    public string Body => Form.Body.Trim();

    public bool HasChild => !string.IsNullOrWhiteSpace(Form.ChildName);

    /// <summary>"For &lt;child&gt;" — shown on subject forms; no user wanted "Me" on every letter.</summary>
    public string ChildLine => HasChild ? Loc.T("consent-mine.for_child", Form.ChildName.Trim()) : "";

    /// <summary>True for letters that need a typed name and drawn signature; false for click-through agreements.</summary>
    public bool RequiresSignature => Form.RequiresSignature;

    /// <summary>Haystack the page's filter searches — title, child, and body.</summary>
    public string SearchText => $"{Form.Title} {Form.ChildName} {Form.Body}";

    public bool NeedsAction => Form.NeedsAction;
    public bool IsSigned => Form.IsSigned;
    public bool IsDeclined => Form.IsDeclined;
    /// <summary>
    /// This covers a letter that was never answered before it closed. It shows as "closed", not as
    /// overdue or to sign.
    /// </summary>
    public bool IsClosedUnanswered => Form.IsWaiting && Form.IsClosed;
    /// <summary>
    /// A past deadline counts only while a reply is still wanted, so a letter signed late never
    /// turns red.
    /// </summary>
    public bool IsOverdue => NeedsAction && ConsentDates.IsOverdue(Form.Deadline);

    /// <summary>The one-word state under the title — "To sign", "Signed", "Declined"…</summary>
    public string StateLabel =>
        IsSigned ? Loc.T(RequiresSignature ? "consent-mine.state.signed" : "consent-mine.state.agreed")
        : IsDeclined ? Loc.T("consent-mine.state.declined")
        : IsClosedUnanswered ? Loc.T("consent-mine.state.closed")
        : IsOverdue ? Loc.T("consent-mine.state.overdue")
        : Loc.T("consent-mine.state.to_sign");

    /// <summary>Green state pill (signed / agreed).</summary>
    public bool PillOk => IsSigned;

    /// <summary>Red state pill (declined / overdue).</summary>
    public bool PillErr => IsDeclined || IsOverdue;

    /// <summary>Teal state pill (waiting on the user).</summary>
    public bool PillTeal => NeedsAction && !IsOverdue;

    /// <summary>When the state became what it is — deadline / signed / declined date.</summary>
    public string WhenLine
    {
        get
        {
            // The checks run in the same order as StateLabel and WhenIcon: signed, then declined,
            // then closed, then deadline. That keeps the date line, the label and the icon
            // describing the same state.
            if (IsSigned)
                return Loc.T(RequiresSignature ? "consent-mine.when.signed" : "consent-mine.when.agreed",
                    ConsentDates.ShortDate(Form.SignedAt));
            if (IsDeclined)
                return Loc.T("consent-mine.when.declined", ConsentDates.ShortDate(Form.DeclinedAt));
            if (IsClosedUnanswered)
                return Loc.T("consent-mine.when.closed");
            // A missing or unreadable deadline gets the "no deadline" text rather than an empty
            // line.
            return ConsentDates.DeadlineLabel(Form.Deadline) ?? Loc.T("consent-mine.when.no_deadline");
        }
    }

    public MaterialIconKind WhenIcon =>
        IsSigned ? MaterialIconKind.Check
        : IsDeclined ? MaterialIconKind.CloseCircleOutline
        : IsClosedUnanswered ? MaterialIconKind.ClockOutline
        : IsOverdue ? MaterialIconKind.AlertCircleOutline
        : MaterialIconKind.CalendarOutline;

    /// <summary>"Sent May 3, 2026" — when the school sent the letter, surfaced so a parent
    /// chasing a signature knows how long they've had it. Empty when the date won't parse.</summary>
    public string SentLine
    {
        get
        {
            var sent = ConsentDates.ShortDate(Form.CreatedAt);
            // Without a parseable CreatedAt the whole line is blank, which also makes HasSentLine
            // false.
            return string.IsNullOrEmpty(sent) ? "" : Loc.T("consent-mine.sent", sent);
        }
    }

    /// <summary>True when <see cref="SentLine"/> has something to say.</summary>
    public bool HasSentLine => SentLine.Length > 0;

    /// <summary>The deadline as typed — on its own line under the title on waiting forms.</summary>
    public string DeadlineLine => ConsentDates.DeadlineLabel(Form.Deadline) ?? "";
    /// <summary>
    /// This is shown only while a reply is wanted. A null DeadlineLabel becomes "" above, so it is
    /// hidden here as well.
    /// </summary>
    public bool ShowDeadline => NeedsAction && DeadlineLine.Length > 0;

    public string SignedStamp =>
        Loc.T(RequiresSignature ? "consent-mine.signed.stamp" : "consent-mine.agreed.stamp", Stamp(Form.SignedAt));

    public bool HasSignedAs =>
        RequiresSignature && !string.IsNullOrWhiteSpace(Form.SignatureName);

    /// <summary>"Signed as: …" — exactly the name recorded with the signature.</summary>
    public string SignedAs =>
        HasSignedAs ? Loc.T("consent-mine.signed.as", Form.SignatureName.Trim()) : "";

    public string DeclinedStamp => Loc.T("consent-mine.declined.stamp", Stamp(Form.DeclinedAt));

    public bool HasDeclineReason => !string.IsNullOrWhiteSpace(Form.DeclineReason);

    /// <summary>"Reason: …" — the optional note the user typed when declining.</summary>
    public string DeclineReasonLine =>
        HasDeclineReason ? Loc.T("consent-mine.declined.reason", Form.DeclineReason.Trim()) : "";

    private static string Stamp(string raw)
    {
        var label = ConsentDates.DateTimeLabel(raw);
        // When no full date-time can be built from the raw value, fall back to the short date. If
        // neither parses, the stamp carries an empty date.
        return string.IsNullOrEmpty(label) ? ConsentDates.ShortDate(raw) : label;
    }

    /// <summary>The name typed into the signature field.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSign), nameof(NameTooShort))]
    [NotifyCanExecuteChangedFor(nameof(SignCommand))]
    private string _signatureName;

    /// <summary>True while the decline confirm step is open.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignBar), nameof(ShowDeclineBar))]
    private bool _isDeclining;

    /// <summary>
    /// Every label and command that depends on IsBusy is listed here. IsIdle has to be included so
    /// that ConfirmDeclineCommand re-checks its CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSign), nameof(SignButtonText), nameof(DeclineButtonText), nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(SignCommand), nameof(ConfirmDeclineCommand))]
    private bool _isBusy;

    /// <summary>An error banner shown above the action bar — cleared whenever a new action starts.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActionError))]
    private string? _actionError;

    /// <summary>Opposite of <see cref="IsBusy"/>, for the decline confirm command's enablement.</summary>
    public bool IsIdle => !IsBusy;

    public bool HasActionError => !string.IsNullOrWhiteSpace(ActionError);

    /// <summary>Inline "Name must be at least 3 characters" — only once something's typed, so
    /// the panel doesn't open already "wrong". Agreement letters have no name: never true.</summary>
    public bool NameTooShort
    {
        get
        {
            if (!RequiresSignature)
                return false;
            // Trimming first means a name made only of spaces counts as nothing typed.
            var length = SignatureName.Trim().Length;
            // The minimum of 3 must stay equal to the one in CanSign. For example, "  Al " trims
            // to 2 and shows the error while Sign stays disabled. An empty or whitespace-only
            // field trims to 0 and shows nothing.
            return length > 0 && length < 3;
        }
    }

    /// <summary>A signature letter wants a name long enough to be a real signature; an
    /// agreement letter is a click-through — no name at all.</summary>
    public bool CanSign =>
        NeedsAction && !IsBusy
        && (!RequiresSignature || SignatureName.Trim().Length >= 3);

    public bool ShowSignBar => NeedsAction && !IsDeclining;
    public bool ShowDeclineBar => NeedsAction && IsDeclining;

    /// <summary>Name field + drawing pad — signature forms only. Agreement forms show the
    /// click-through hint instead (<see cref="ShowNoSignatureHint"/>).</summary>
    public bool ShowSignatureFields => NeedsAction && RequiresSignature;

    /// <summary>"No signature needed" — agreement forms only, above the trigger bar.</summary>
    public bool ShowNoSignatureHint => NeedsAction && !RequiresSignature;

    public string SignButtonText =>
        IsBusy ? Loc.T("consent-mine.sign.busy")
        : RequiresSignature ? Loc.T("consent-mine.sign.button")
        : Loc.T("consent-mine.agree.button");

    public string DeclineButtonText => IsBusy ? Loc.T("consent-mine.decline.busy") : Loc.T("consent-mine.decline.confirm");

    /// <summary>The signing pad — transient per expanded form, never persisted. Lives here, not in
    /// the view, so switching children restores an unfinished signature just like the name.</summary>
    public SignatureInk Ink { get; } = new();

    /// <summary>What the parent wrote to decline — inline under a "why?" affordance.</summary>
    [ObservableProperty]
    private string _declineReason = "";

    [RelayCommand(CanExecute = nameof(CanSign))]
    private Task Sign() => _owner.SignAsync(this);

    [RelayCommand]
    private void StartDecline()
    {
        // A new action clears the previous error banner before the confirm step opens.
        ActionError = null;
        IsDeclining = true;
    }

    [RelayCommand]
    private void CancelDecline()
    {
        // While a request is running, Cancel does nothing. The confirm bar and the typed reason
        // stay in place until the reply arrives.
        if (IsBusy)
            return;
        IsDeclining = false;
        DeclineReason = "";
    }

    /// <summary>
    /// Declining needs no name, so only IsBusy gates this command and not CanSign.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task ConfirmDecline() => _owner.DeclineAsync(this);

    /// <summary>Carry a draft (name, decline reason, half-entered signature) from this item's
    /// predecessor over. A refresh always builds fresh items, so an in-progress signature has
    /// to be able to come back. Decline stays armed — the confirm step is the thing that stops
    /// an accidental decline, not this.</summary>
    internal void AdoptDraftFrom(MyFormItem old)
    {
        // Setting the property rather than the field raises CanSign and NameTooShort and
        // re-evaluates SignCommand. The bound button then reflects the carried-over name straight
        // away.
        SignatureName = old.SignatureName;
        DeclineReason = old.DeclineReason;
        // A decline reply another device completed re-locks the form: never re-pin the
        // confirm step onto a letter that is no longer awaiting a reply.
        IsDeclining = old.IsDeclining && NeedsAction;
        // Replay each stroke through Begin/Extend/End instead of sharing the old item's strokes,
        // because Ink is a fresh getter-only instance on every item. The copied ink then behaves
        // like ink drawn here, so Undo and Clear work on it as normal.
        foreach (var oldStroke in old.Ink.Strokes)
        {
            // An empty stroke has no first point to begin from, so it is dropped and not copied.
            if (oldStroke.Count == 0)
                continue;
            Ink.Begin(oldStroke[0]);
            for (var i = 1; i < oldStroke.Count; i++)
                Ink.Extend(oldStroke[i]);
            Ink.End();
        }
    }

    [RelayCommand]
    private void ClearInk() => Ink.Clear();

    [RelayCommand]
    private void UndoInk() => Ink.Undo();
}
