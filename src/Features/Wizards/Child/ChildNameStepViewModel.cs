/*
 * Holds the child-name step of the add-child wizard: seven text fields plus a mode that decides
 * which of them count. Each field or mode change ends in NameChanged, which notifies the derived
 * preview properties and then tells the wizard through Changed. Composition, completeness and
 * clamping rules all come from ChildNameRules, so this class mostly routes values to them. When
 * saving, WireParts hands over only the fields the current mode uses and nulls the rest.
 */
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

public sealed partial class ChildNameStepViewModel : ChildStepViewModel
{
    public ChildNameStepViewModel(AddChildViewModel wizard) : base(wizard) { }

    public override string Key => "name";
    public override string Heading => Loc.T("wizard-child.name.heading");
    public override string Lead => Loc.T("wizard-child.name.lead");

    [ObservableProperty] private string _nameMode = ChildNameRules.Full; // full | initials | double_barrel
    [ObservableProperty] private string _firstName = "", _middleName = "", _lastName = "";
    [ObservableProperty] private string _doubleName = "";
    [ObservableProperty] private string _firstInitials = "", _middleInitials = "", _lastInitials = "";

    public bool IsFull
    {
        get => NameMode == ChildNameRules.Full;
        // Assigning false does nothing, so the mode changes only when an option is set to true and
        // is never left unset.
        set { if (value) NameMode = ChildNameRules.Full; }
    }
    public bool IsInitials
    {
        get => NameMode == ChildNameRules.Initials;
        set { if (value) NameMode = ChildNameRules.Initials; }
    }
    public bool IsDouble
    {
        get => NameMode == ChildNameRules.DoubleBarrel;
        set { if (value) NameMode = ChildNameRules.DoubleBarrel; }
    }

    public string Composed => ChildNameRules.Compose(NameMode,
        FirstName, MiddleName, LastName, DoubleName,
        FirstInitials, MiddleInitials, LastInitials);

    public override bool IsValid => ChildNameRules.IsComplete(NameMode, FirstName, LastName, DoubleName, FirstInitials, LastInitials);
    /// <summary>
    /// Null rather than an empty string when nothing composes, for example when every field in the
    /// current mode is blank.
    /// </summary>
    public override string? Value => Composed.Length > 0 ? Composed : null;

    /// <summary>First name when present, else the initials block — how the
    /// app addresses them (dashboard greeting, UI copy).</summary>
    public string ShortName => NameMode == ChildNameRules.Initials ? Composed : FirstName.Trim();

    public string Preview => Composed.Length > 0 ? Composed : "—";

    public bool PreviewIsBlank => Composed.Length == 0;

    /// <summary>
    /// The mode label is uppercased with the current culture before being placed into the localized
    /// preview text.
    /// </summary>
    public string PreviewLabel =>
        Loc.T("wizard-child.name.preview", ChildNameRules.ModeLabel(NameMode).ToUpper(CultureInfo.CurrentCulture));

    /// <summary>
    /// Checks all seven fields whatever the mode, so text left in a field the current mode ignores
    /// still counts as text.
    /// </summary>
    public bool HasAnyText => new[]
        {
            FirstName, MiddleName, LastName, DoubleName,
            FirstInitials, MiddleInitials, LastInitials,
        }.Any(s => !string.IsNullOrWhiteSpace(s));

    // Every other change funnels here — flow refresh on value changes.
    private void NameChanged()
    {
        // These are computed properties with no backing fields, so without explicit notices bound
        // views would keep showing the old values.
        OnPropertyChanged(nameof(Composed));
        OnPropertyChanged(nameof(Preview));
        OnPropertyChanged(nameof(PreviewIsBlank));
        OnPropertyChanged(nameof(PreviewLabel));
        Changed();
    }

    /// <summary>
    /// A mode switch changes all three Is* flags at once, so each is notified before the shared
    /// refresh.
    /// </summary>
    partial void OnNameModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsFull));
        OnPropertyChanged(nameof(IsInitials));
        OnPropertyChanged(nameof(IsDouble));
        NameChanged();
    }

    partial void OnFirstNameChanged(string value) => NameChanged();
    partial void OnMiddleNameChanged(string value) => NameChanged();
    partial void OnLastNameChanged(string value) => NameChanged();
    partial void OnDoubleNameChanged(string value) => NameChanged();

    // Initials are 1–2 letters per position — clamping lives here, once,
    // not per view.
    partial void OnFirstInitialsChanged(string value)
    {
        // When clamping alters the text, the assignment raises this handler again with the clamped
        // value. That later call does the refresh, which avoids notifying the wizard twice.
        var clamped = ChildNameRules.ClampInitials(value);
        if (clamped != value) FirstInitials = clamped; else NameChanged();
    }

    partial void OnMiddleInitialsChanged(string value)
    {
        var clamped = ChildNameRules.ClampInitials(value);
        if (clamped != value) MiddleInitials = clamped; else NameChanged();
    }

    partial void OnLastInitialsChanged(string value)
    {
        var clamped = ChildNameRules.ClampInitials(value);
        if (clamped != value) LastInitials = clamped; else NameChanged();
    }

    /// <summary>The wire shape for the save payload — full vs first/last split (null when unused).</summary>
    internal (string? First, string? Middle, string? Last, string? FirstInitials, string? MiddleInitials, string? LastInitials, string? DoubleName) WireParts()
    {
        // For a known mode only one flag is true. First and last names are sent in full and
        // double-barrel modes, middle name only in full mode, initials only in initials mode, and
        // the double name only in double-barrel mode.
        var initials = NameMode == ChildNameRules.Initials;
        var full = NameMode == ChildNameRules.Full;
        var dbl = NameMode == ChildNameRules.DoubleBarrel;
        return (initials ? null : ChildNameRules.OrNull(FirstName),
                full ? ChildNameRules.OrNull(MiddleName) : null,
                initials ? null : ChildNameRules.OrNull(LastName),
                initials ? ChildNameRules.OrNull(FirstInitials) : null,
                initials ? ChildNameRules.OrNull(MiddleInitials) : null,
                initials ? ChildNameRules.OrNull(LastInitials) : null,
                dbl ? ChildNameRules.OrNull(DoubleName) : null);
    }

    /// <summary>Back for another child — everything empty, full-name mode.</summary>
    public void Reset()
    {
        // Each assignment triggers its own refresh, so the wizard hears several change notices.
        // Setting the mode to Full when it is already Full raises nothing further.
        FirstName = MiddleName = LastName = DoubleName = "";
        FirstInitials = MiddleInitials = LastInitials = "";
        NameMode = ChildNameRules.Full;
    }
}
