using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Consent.Admin;

/// <summary>A consent form as it appears in the list.</summary>
public sealed class ConsentFormRow
{
    public ConsentFormRow(ConsentForm form, string brandName)
    {
        Form = form;
        BrandName = brandName;
    }

    public ConsentForm Form { get; }

    public string Id => Form.Id;

    public string Title => string.IsNullOrWhiteSpace(Form.Title)
        ? Loc.T("consent-admin.untitled") : Form.Title!;

    public string Preview => ConsentFormat.OneLine(Form.Body);

    public string BrandName { get; }

    public bool IsClosed => Form.IsClosed;

    public bool IsOpen => !IsClosed;

    public string StatusText => IsClosed
        ? Loc.T("consent-admin.status.closed")
        : Loc.T("consent-admin.status.open");

    /// <summary>
    /// When a form has no counts, every figure is 0, so the progress line reads as 0 of 0.
    /// </summary>
    public int Total => Form.Counts?.Total ?? 0;
    public int Signed => Form.Counts?.Signed ?? 0;
    public int Declined => Form.Counts?.Declined ?? 0;
    public int Waiting => Form.Counts?.Waiting ?? 0;

    /// <summary>"2 of 28 signed" / "2 of 28 agreed" — the per-row progress line.</summary>
    public string ProgressText => Loc.T(Form.RequiresSignature
        ? "consent-admin.list.signed_of" : "consent-admin.list.agreed_of",
        Signed, Total);

    public bool HasDeclined => Declined > 0;

    public string DeclinedText => Loc.T("consent-admin.list.declined", Declined);

    /// <summary>The deadline label for an open form, the former deadline for a closed
    /// one. Null when there's nothing to say — the row then falls back to
    /// <see cref="SentText"/>.</summary>
    public string? DeadlineText
    {
        get
        {
            if (!IsClosed) return ConsentFormat.DeadlineLabel(Form.Deadline);
            var closed = ConsentFormat.Date(Form.Deadline);
            // If a closed form has no readable deadline, this returns null, which makes
            // HasDeadline false.
            return closed is { } d ? Loc.T("consent-admin.deadline.was", ConsentFormat.ShortDate(d)) : null;
        }
    }

    public bool HasDeadline => DeadlineText is not null;

    /// <summary>
    /// A form counts as overdue only while it is open and at least one answer is still waiting. A
    /// past deadline with everyone answered is not overdue.
    /// </summary>
    public bool IsOverdue => IsOpen && Waiting > 0 && ConsentFormat.IsOverdue(Form.Deadline);

    public string SentText
    {
        get
        {
            var s = ConsentFormat.ShortDate(Form.CreatedAt);
            // If the date can't be formatted, this returns an empty string rather than a "sent on"
            // label with a blank date.
            return string.IsNullOrEmpty(s) ? "" : Loc.T("consent-admin.sent_on", s);
        }
    }

    /// <summary>The row's right-hand meta: the deadline of an open form, else the sent date.</summary>
    public string MetaRight => IsOpen ? DeadlineText ?? SentText : SentText;

    /// <summary>Sort key for the creation time; unknown dates sort first.</summary>
    public DateTimeOffset SortCreated => ConsentFormat.Instant(Form.CreatedAt) ?? DateTimeOffset.MinValue;
}

/// <summary>One target under a sent form: a child, or an adult who signs for
/// themselves (no child).</summary>
public sealed class ConsentRecipientRow
{
    public ConsentRecipientRow(ConsentRecipient r, string? childName, bool requiresSignature)
    {
        Recipient = r;
        ChildName = childName;
        RequiresSignature = requiresSignature;
    }

    public ConsentRecipient Recipient { get; }

    /// <summary>Whether the answer means "signed" rather than "agreed" — drives the
    /// status word, since a no-signature form has no signature to speak of.</summary>
    public bool RequiresSignature { get; }

    public string Name => string.IsNullOrWhiteSpace(Recipient.Name)
        ? Loc.T("consent-admin.unnamed") : Recipient.Name!;

    public string Initials => ConsentFormat.Initials(Name);

    /// <summary>The child this line signs for; null for an adult's own signature.</summary>
    public string? ChildName { get; }

    public string ChildText => ChildName ?? "—";

    /// <summary>Sort key for the child column; adult-only lines sort last.</summary>
    public string ChildSort => ChildName ?? "\uFFFF";

    public ConsentState State => Recipient.State;
    public bool IsSigned => State == ConsentState.Signed;
    public bool IsDeclined => State == ConsentState.Declined;
    public bool IsWaiting => State == ConsentState.Waiting;

    /// <summary>Sort key for State.</summary>
    public int StateOrder => (int)State;

    public string StatusText => State switch
    {
        ConsentState.Signed => Loc.T(RequiresSignature
            ? "consent-admin.state.signed" : "consent-admin.state.agreed"),
        ConsentState.Declined => Loc.T("consent-admin.state.declined"),
        _ => Loc.T("consent-admin.state.waiting"),
    };

    /// <summary>
    /// Waiting rows have no answer time, so this is null for them.
    /// </summary>
    public DateTimeOffset? AnsweredAt => ConsentFormat.Instant(State switch
    {
        ConsentState.Signed => Recipient.SignedAt,
        ConsentState.Declined => Recipient.DeclinedAt,
        _ => null,
    });

    public string AnsweredText => State switch
    {
        ConsentState.Signed => ConsentFormat.DateTimeLabel(Recipient.SignedAt),
        ConsentState.Declined => ConsentFormat.DateTimeLabel(Recipient.DeclinedAt),
        _ => Loc.T("consent-admin.detail.not_answered"),
    };

    public string NoteText => State switch
    {
        ConsentState.Signed when !string.IsNullOrWhiteSpace(Recipient.SignatureName)
            => Loc.T("consent-admin.detail.signed_as", Recipient.SignatureName!.Trim()),
        ConsentState.Declined when !string.IsNullOrWhiteSpace(Recipient.DeclineReason)
            => Loc.T("consent-admin.detail.reason", Recipient.DeclineReason!.Trim()),
        _ => "",
    };

    public bool HasNote => NoteText.Length > 0;
}

/// <summary>A child offered by the recipient picker.</summary>
public sealed class ChildOption
{
    public ChildOption(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }

    public string Name { get; }

    public override string ToString() => Name;
}

public sealed class BrandOption
{
    public BrandOption(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }

    public string Name { get; }

    public override string ToString() => Name;
}

/// <summary>
/// One user who may be asked to respond.
/// </summary>
public sealed partial class RecipientCandidate : ObservableObject
{
    private readonly Action<RecipientCandidate> _changed;

    public RecipientCandidate(string userId, string name, string email, string? phone,
                              string role, string brandId, string brandName,
                              IReadOnlyList<ChildOption> children,
                              Action<RecipientCandidate> changed)
    {
        UserId = userId;
        Name = name;
        Email = email;
        HasPhone = !string.IsNullOrWhiteSpace(phone);
        Role = role;
        BrandId = brandId;
        BrandName = brandName;
        _changed = changed;

        // The first entry is a "no child" placeholder with a null id, so choosing it makes ChildId
        // null, which means the adult answers for themselves. ChildCount, ChildrenSummary and
        // Matches all skip this one entry.
        ChildOptions = new[] { new ChildOption(null!, Loc.T("consent-admin.new.child_none")) }
            .Concat(children).ToList();
        // This sets the backing field directly, so building a candidate raises no property change
        // and does not call the changed callback.
        _selectedChild = ChildOptions[0];
    }

    public string UserId { get; }
    public string Name { get; }
    public string Initials => ConsentFormat.Initials(Name);

    public string Email { get; }
    public bool HasEmail => !string.IsNullOrWhiteSpace(Email);

    public bool HasPhone { get; }

    public string Role { get; }

    /// <summary>
    /// The role is compared exactly and case-sensitively.
    /// </summary>
    public bool IsExternal => Role == "external";

    public string BrandId { get; }
    public string BrandName { get; }

    /// <summary>First entry is always "no child" — signing for the adult themselves.</summary>
    public IReadOnlyList<ChildOption> ChildOptions { get; }

    public int ChildCount => ChildOptions.Count - 1;
    public bool HasChildren => ChildCount > 0;

    /// <summary>"A, B" — the child subline the picker shows under each name.</summary>
    public string ChildrenSummary => ChildCount == 0
        ? Loc.T("consent-admin.new.no_children")
        : string.Join(", ", ChildOptions.Skip(1).Select(c => c.Name));

    /// <summary>The child subline when present, else the email.</summary>
    public string SecondLine => HasChildren ? ChildrenSummary : Email ?? "";

    public string RoleShort => Loc.T($"consent-admin.role.{Role}");

    /// <summary>Null = send for the adult themselves (no child).</summary>
    public string? ChildId => SelectedChild?.Id;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private ChildOption _selectedChild;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so Remove on an
    /// unticked candidate does not notify the owner.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _changed(this);

    partial void OnSelectedChildChanged(ChildOption? value)
    {
        // A picker can clear its selection and push null. This snaps the choice back to the "no
        // child" entry so a child is always shown as selected. The reassignment is non-null, so it
        // does not loop.
        if (value is null) SelectedChild = ChildOptions[0];
    }

    [RelayCommand]
    private void Toggle() => IsSelected = !IsSelected;

    [RelayCommand]
    private void Remove() => IsSelected = false;

    /// <summary>Case-insensitive match on name, email or any child name.</summary>
    public bool Matches(string query)
        => query.Length == 0
           || Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
           || (Email?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)
           || ChildOptions.Skip(1).Any(c => c.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase));
}
