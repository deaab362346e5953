using System.Globalization;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

// The editor's seven free-text notes + two birthday ints, as one value type — so
//     "what does the screen hold" (the overlay) and "what differs" (the PATCH) are
//     each ONE comparison instead of nine.
//
// Text normaliser: line endings folded to LF, trimmed at both ends. Blank is "" in
// both directions — null in the update means "don't touch", "" means "clear".
namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor;

public sealed record AboutMeValues(string Allergies, string Medication, string Diagnosis, string Likes,
    string DislikesTriggers, string EmergencyName, string EmergencyPhone, int? BirthDay, int? BirthMonth)
{
    /// <summary>
    /// Blank notes are "" rather than null, matching what Norm yields, so Empty compares field by
    /// field like any loaded value.
    /// </summary>
    public static readonly AboutMeValues Empty = new("", "", "", "", "", "", "", null, null);

    public static AboutMeValues From(HubChild c)
    {
        // Every note is normalised here, so two snapshots of the same stored text compare equal
        // even when the stored copy has CRLF or spaces at the edges.
        var allergies = Norm(c.Allergies);
        var medication = Norm(c.Medication);
        var diagnosis = Norm(c.Diagnosis);
        var likes = Norm(c.Likes);
        var dislikes = Norm(c.DislikesTriggers);
        var contact = Norm(c.EmergencyContactName);
        var contactPhone = Norm(c.EmergencyContactPhone);

        // A stored part outside its range reads back as no value.
        int? day = c.BirthDay is >= 1 and <= 31 ? c.BirthDay : null;
        // Each part is range-checked on its own. Day 31 with month 2 still loads here, and
        // BirthdayProblem catches it.
        int? month = c.BirthMonth is >= 1 and <= 12 ? c.BirthMonth : null;

        return new AboutMeValues(allergies, medication, diagnosis, likes, dislikes,
            contact, contactPhone, day, month);
    }

    /// <summary>
    /// "\r\n" is folded before a lone '\r'; the other order would turn each CRLF into two line
    /// breaks. Example: " a\r\nb\r " becomes "a\nb".
    /// </summary>
    public static string Norm(string? s)
        => (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();

    /// Whether any care note (allergies / medication / diagnosis / likes / dislikes) has anything.
    public bool HasCare => Allergies.Length > 0 || Medication.Length > 0
        || Diagnosis.Length > 0 || Likes.Length > 0 || DislikesTriggers.Length > 0;

    /// The PATCH body: only the columns that differ from [original]. The birthday is
    /// tri-state: null leaves the column alone, 0 clears it, a day/month sets it.
    public AboutMeUpdate Diff(AboutMeValues original, string childId) => new()
    {
        childId = childId,
        allergies = Allergies != original.Allergies ? Allergies : null,
        medication = Medication != original.Medication ? Medication : null,
        diagnosis = Diagnosis != original.Diagnosis ? Diagnosis : null,
        likes = Likes != original.Likes ? Likes : null,
        dislikesTriggers = DislikesTriggers != original.DislikesTriggers ? DislikesTriggers : null,
        emergencyContactName = EmergencyName != original.EmergencyName ? EmergencyName : null,
        emergencyContactPhone = EmergencyPhone != original.EmergencyPhone ? EmergencyPhone : null,
        birthDay = BirthDay != original.BirthDay ? (BirthDay ?? 0) : null,
        birthMonth = BirthMonth != original.BirthMonth ? (BirthMonth ?? 0) : null,
    };

    /// [fresh] (just refetched) carrying forward only what the carer's draft actually
    /// changed — so the save diff, computed against [fresh], sends exactly those.
    public static AboutMeValues Overlay(AboutMeValues fresh, AboutMeValues draftOriginal, AboutMeValues draft)
        => new(
            draft.Allergies != draftOriginal.Allergies ? draft.Allergies : fresh.Allergies,
            draft.Medication != draftOriginal.Medication ? draft.Medication : fresh.Medication,
            draft.Diagnosis != draftOriginal.Diagnosis ? draft.Diagnosis : fresh.Diagnosis,
            draft.Likes != draftOriginal.Likes ? draft.Likes : fresh.Likes,
            draft.DislikesTriggers != draftOriginal.DislikesTriggers ? draft.DislikesTriggers : fresh.DislikesTriggers,
            draft.EmergencyName != draftOriginal.EmergencyName ? draft.EmergencyName : fresh.EmergencyName,
            draft.EmergencyPhone != draftOriginal.EmergencyPhone ? draft.EmergencyPhone : fresh.EmergencyPhone,
            (draft.BirthDay != draftOriginal.BirthDay || draft.BirthMonth != draftOriginal.BirthMonth)
                ? draft.BirthDay : fresh.BirthDay,
            (draft.BirthDay != draftOriginal.BirthDay || draft.BirthMonth != draftOriginal.BirthMonth)
                ? draft.BirthMonth : fresh.BirthMonth);

    /// Why this birthday can't save, or null when it can: both parts or neither, and
    /// the day within the month's real day count (February allows 29), so the
    /// message names that month's limit.
    public static string? BirthdayProblem(int? day, int? month)
    {
        if (day is null && month is null) return null;
        // Having only one part set is an error, because a birthday saves whole or not at all.
        if (day is null || month is null) return Loc.T("about-me-editor.validation.birthday_pair");
        // No year is stored, so February has to allow 29. Example: day 31 with month 4 fails, and
        // the message names 30.
        var maxDay = month switch
        {
            2 => 29,
            4 or 6 or 9 or 11 => 30,
            _ => 31,
        };
        return day > maxDay
            ? Loc.T("about-me-editor.validation.birthday_day", maxDay, MonthName(month.Value))
            : null;
    }

    /// A phone is digits plus the punctuation people actually type (spaces,
    /// brackets, "+", "-", "."), with at least six digits.
    public static string? PhoneProblem(string phone)
    {
        // A blank phone passes because it means there is no phone. The checks below apply only to
        // typed text.
        if (phone.Length == 0) return null;
        if (phone.Any(c => !char.IsDigit(c) && c != ' ' && c != '(' && c != ')'
                           && c != '+' && c != '-' && c != '.'))
            return Loc.T("about-me-editor.validation.phone_chars");
        // Punctuation doesn't count toward the six. "+1 (23) 4-5" has five digits and is rejected.
        if (phone.Count(char.IsDigit) < 6)
            return Loc.T("about-me-editor.validation.phone_short");
        return null;
    }

    /// The current culture's month name for a 1-12 value.
    public static string MonthName(int month)
        => CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Math.Clamp(month, 1, 12));
}
