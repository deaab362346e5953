/*
 * Holds the wizard step that collects optional details about a child: health notes, likes and
 * dislikes, an emergency contact, and a birthday picked as a day and a month. Every edit passes
 * through a generated change hook into Touch, which refreshes the computed properties and calls
 * the base Changed. The step is valid unless the birthday is half set or names a day past the
 * month's end. ToRequest builds the request from the fields, and Reset brings them back to the
 * empty picks and blank text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Wizards.Child;
public sealed partial class ChildAboutStepViewModel : ChildStepViewModel
{
    [ObservableProperty] private PickItem _birthDay;
    [ObservableProperty] private PickItem _birthMonth;
    public ChildAboutStepViewModel(AddChildViewModel wizard) : base(wizard)
    {
        // Index 0 is a "—" placeholder with Value 0, meaning not chosen, so Days[d] holds day d
        // and Months[m] holds month m; BirthdayProblem relies on this when it reads
        // Months[m].Label.
        Days = [new PickItem(0, "—"), .. Enumerable.Range(1, 31).Select(d => new PickItem(d, d.ToString(CultureInfo.CurrentCulture)))];
        Months = [new PickItem(0, "—"),
            .. Enumerable.Range(1, 12).Select(m => new PickItem(m, CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(m)))];
        // Setting the backing fields directly skips the change hooks, so Touch does not run during
        // construction.
        _birthDay = Days[0];
        _birthMonth = Months[0];
    }
    public override string Key => "about";
    public override string Heading => Loc.T("wizard-child.about.heading", ChildLabel);
    public override string Lead => Loc.T("wizard-child.about.lead", ChildLabel);
    public override bool IsValid => BirthdayProblem is null;
    /// <summary>
    /// While nothing has been entered, the button offers to skip the step instead of continuing.
    /// </summary>
    public override string ContinueLabel => HasAny ? Loc.T("wizard-child.continue") : Loc.T("wizard-child.about.skip");
    /// <summary>
    /// A birthday counts as one field: allergies plus a chosen month alone give FilledCount 2 and
    /// the many_short text with n = 2.
    /// </summary>
    public override string Value => FilledCount switch
    {
        0 => Loc.T("wizard-child.about.none_short"),
        1 => Loc.T("wizard-child.about.one_short"),
        var n => Loc.T("wizard-child.about.many_short", n),
    };
    public string SafeHeading => Loc.T("wizard-child.about.safe", ChildLabel);
    public string KnowHeading => Loc.T("wizard-child.about.know", ChildLabel);
    public string ContactHint => Loc.T("wizard-child.about.contact_hint", ChildLabel);
    /// <summary>
    /// The generator cannot know that HasAny and BirthdayProblem depend on these fields, so each
    /// hook routes through Touch.
    /// </summary>
    partial void OnAllergiesChanged(string value) => Touch();
    partial void OnMedicationChanged(string value) => Touch();
    partial void OnDiagnosisChanged(string value) => Touch();
    partial void OnLikesChanged(string value) => Touch();
    partial void OnDislikesTriggersChanged(string value) => Touch();
    partial void OnEmergencyContactNameChanged(string value) => Touch();
    partial void OnEmergencyContactPhoneChanged(string value) => Touch();
    partial void OnBirthDayChanged(PickItem value) => Touch();
    partial void OnBirthMonthChanged(PickItem value) => Touch();
    /// <summary>
    /// Raises change notifications for the computed properties, then calls the base Changed.
    /// </summary>
    private void Touch()
    {
        OnPropertyChanged(nameof(HasAny));
        OnPropertyChanged(nameof(BirthdayProblem));
        OnPropertyChanged(nameof(HasBirthdayProblem));
        Changed();
    }
    public IReadOnlyList<PickItem> Days { get; }
    public IReadOnlyList<PickItem> Months { get; }
    private IEnumerable<string> Texts =>
    [Allergies, Medication, Diagnosis, Likes, DislikesTriggers, EmergencyContactName, EmergencyContactPhone];
    [ObservableProperty] private string _allergies = "";
    [ObservableProperty] private string _medication = "";
    [ObservableProperty] private string _diagnosis = "";
    [ObservableProperty] private string _likes = "";
    [ObservableProperty] private string _dislikesTriggers = "";
    [ObservableProperty] private string _emergencyContactName = "";
    [ObservableProperty] private string _emergencyContactPhone = "";
    /// <summary>
    /// A half-set birthday already counts here, unlike in DoneSummary and ToRequest, which need
    /// both parts.
    /// </summary>
    public bool HasAny => Texts.Any(t => !string.IsNullOrWhiteSpace(t)) || BirthDay.Value > 0 || BirthMonth.Value > 0;
    private int FilledCount => Texts.Count(t => !string.IsNullOrWhiteSpace(t)) + (BirthDay.Value > 0 || BirthMonth.Value > 0 ? 1 : 0);
    public string? BirthdayProblem
    {
        get
        {
            var d = BirthDay.Value;
            var m = BirthMonth.Value;
            // nothing set → no date to validate
            if (d == 0 && m == 0) return null;
            // Only one of day and month is chosen, which makes IsValid false until the other is
            // picked or the first is cleared.
            if (d == 0 || m == 0) return Loc.T("wizard-child.about.birthday_half");
            // Year 2024 is a leap year, so 29 with month 2 passes; 31 with month 4 exceeds 30 and
            // yields the invalid message.
            if (d <= DateTime.DaysInMonth(2024, m)) return null;
            return Loc.T("wizard-child.about.birthday_invalid", d, Months[m].Label);
        }
    }
    public bool HasBirthdayProblem => BirthdayProblem is not null;
    public string? DoneSummary
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Allergies)) parts.Add(Loc.T("wizard-child.about.f.allergies"));
            if (!string.IsNullOrWhiteSpace(Medication)) parts.Add(Loc.T("wizard-child.about.f.medication"));
            if (!string.IsNullOrWhiteSpace(Diagnosis)) parts.Add(Loc.T("wizard-child.about.f.diagnosis"));
            if (!string.IsNullOrWhiteSpace(Likes)) parts.Add(Loc.T("wizard-child.about.f.likes"));
            if (!string.IsNullOrWhiteSpace(DislikesTriggers)) parts.Add(Loc.T("wizard-child.about.f.dislikes"));
            // Unlike HasAny, the birthday appears only when both day and month are chosen.
            if (BirthDay.Value > 0 && BirthMonth.Value > 0) parts.Add(Loc.T("wizard-child.about.f.birthday"));
            if (!string.IsNullOrWhiteSpace(EmergencyContactName) || !string.IsNullOrWhiteSpace(EmergencyContactPhone))
                parts.Add(Loc.T("wizard-child.about.f.contact"));
            // Returns null rather than an empty string when nothing is filled in.
            if (parts.Count == 0) return null;
            var joined = string.Join(", ", parts);
            // Only the first character is upper-cased with the current culture; the rest of the
            // joined labels keep their localized casing.
            return char.ToUpper(joined[0], CultureInfo.CurrentCulture) + joined[1..];
        }
    }
    /// <summary>
    /// Day and month are sent together or not at all; a half-set birthday sends both as null.
    /// </summary>
    internal ChildAboutRequest ToRequest(string childId) => new()
    {
        childId = childId,
        allergies = ChildNameRules.OrNull(Allergies),
        medication = ChildNameRules.OrNull(Medication),
        diagnosis = ChildNameRules.OrNull(Diagnosis),
        likes = ChildNameRules.OrNull(Likes),
        dislikesTriggers = ChildNameRules.OrNull(DislikesTriggers),
        birthDay = BirthDay.Value > 0 && BirthMonth.Value > 0 ? BirthDay.Value : null,
        birthMonth = BirthDay.Value > 0 && BirthMonth.Value > 0 ? BirthMonth.Value : null,
        emergencyContactName = ChildNameRules.OrNull(EmergencyContactName),
        emergencyContactPhone = ChildNameRules.OrNull(EmergencyContactPhone),
    };
    public void Reset()
    {
        // Assigning through the properties fires each change hook, so Touch runs and the wizard
        // sees the cleared state.
        Allergies = Medication = Diagnosis = Likes = DislikesTriggers = "";
        EmergencyContactName = EmergencyContactPhone = "";
        BirthDay = Days[0];
        BirthMonth = Months[0];
    }
}
/// <summary>
/// ToString returns Label, so a control that shows the item without a template displays its text.
/// </summary>
public sealed record PickItem(int Value, string Label)
{
    public override string ToString() => Label;
}
