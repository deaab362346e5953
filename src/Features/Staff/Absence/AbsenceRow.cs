using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Staff.Absence;

// One request, ready for the view: its kind, what it's worth, and where it stands. Built once on
// load; only `IsBusy` moves afterwards, while a cancel is in flight.
public sealed partial class AbsenceRow : ObservableObject
{
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// `cancel` is handed this row itself, so the owner can work on it directly.
    /// </summary>
    public AbsenceRow(AbsenceRequest r, Func<AbsenceRow, Task> cancel)
    {
        Id = r.Id;
        var (label, icon) = AbsenceKind.Describe(r.Type);
        KindLabel = Loc.T(label);
        Icon = icon;

        // Only an exact `yyyy-MM-dd` parses. Any other shape, such as a full timestamp, reads as
        // missing.
        var start = Parse(r.StartDate);
        // A missing end falls back to the start, so a one-day request shows a single date. With no
        // start, the row shows "no dates" even if an end is set.
        var end = Parse(r.EndDate) ?? start;
        Dates = start is null ? Loc.T("staff-absence.list.no_dates")
              : start == end ? Formats.Date(start.Value)
              : $"{Formats.Date(start.Value)} – {Formats.Date(end.Value)}";

        // A half-day travels in the reason as a localized prefix; strip it and note which half.
        string reason = r.Reason?.Trim() ?? "";
        // Prefixes come from Loc.T in the current language. A reason written under another
        // language's prefix is not recognized and stays whole.
        foreach (var (prefixKey, labelKey) in new[]
                 {
                     ("staff-absence.form.half_prefix_am", "staff-absence.list.half_am"),
                     ("staff-absence.form.half_prefix_pm", "staff-absence.list.half_pm"),
                 })
        {
            var prefix = Loc.T(prefixKey);
            // Matching is ordinal and case-sensitive, and only the first matching prefix is
            // stripped.
            if (!reason.StartsWith(prefix, StringComparison.Ordinal)) continue;
            IsHalf = true;
            HalfLabel = Loc.T(labelKey);
            reason = reason[prefix.Length..].Trim();
            break;
        }
        int days = DaysOf(r);
        // A half shows its half label instead of a count. Otherwise a lone weekday gives 1 and the
        // `day_one` key, and a Monday–Friday week gives 5.
        Length = IsHalf ? HalfLabel
            : Loc.T(days == 1 ? "staff-absence.list.day_one" : "staff-absence.list.days", days);
        Reason = reason;
        Guidance = string.IsNullOrWhiteSpace(r.GuidanceNote) ? null : r.GuidanceNote.Trim();

        // A null status counts as pending, which feeds IsPending, CanCancel and ShowAskHr.
        Status = r.Status ?? "pending";
        StatusLabel = Status switch
        {
            "approved"              => Loc.T("staff-absence.status.approved"),
            "approved_with_guidance"=> Loc.T("staff-absence.status.guidance"),
            "denied"                => Loc.T("staff-absence.status.denied"),
            "pending"               => Loc.T("staff-absence.status.pending"),
            _                       => Loc.T("staff-absence.status.other"),
        };
        Submitted = r.CreatedAt is { } c ? Loc.T("staff-absence.list.submitted", Formats.Date(c)) : "";
        // The decision date stays hidden while pending, even if the row carries one.
        Decided = r.DecidedAt is { } d && !IsPending ? Loc.T("staff-absence.list.decided", Formats.Date(d)) : "";

        Cancel = new AsyncRelayCommand(() => cancel(this), () => !IsBusy);
    }

    public string Id { get; }
    public string KindLabel { get; }
    public MaterialIconKind Icon { get; }
    public string Dates { get; }
    public string Length { get; }
    public string Reason { get; }
    public bool HasReason => Reason.Length > 0;
    // The admin's note on an "approved with guidance" — the condition / advice to follow.
    public string? Guidance { get; }
    public bool HasGuidance => Guidance is not null;
    public string Status { get; }
    public string StatusLabel { get; }
    public string Submitted { get; }
    public string Decided { get; }
    /// <summary>
    /// Empty parts are left out, so a row with only Submitted shows no separator.
    /// </summary>
    public string Meta => string.Join("  ·  ", new[] { Submitted, Decided }.Where(x => x.Length > 0));

    // A half is a slice of a holiday, read from the reason prefix.
    public bool IsHalf { get; }
    private string HalfLabel { get; }

    public bool IsPending => Status == "pending";
    public bool IsApproved => Status is "approved" or "approved_with_guidance";
    public bool IsDenied => Status == "denied";

    // A pending request can be cancelled here by a signed-in admin.
    public bool CanCancel => IsPending && (Svc.Auth?.IsAdmin ?? false);

    // A decided request has no button — the employee cannot reopen a decision.
    // Hidden for signed-in admins: cancel is theirs.
    public bool ShowAskHr => IsPending && Svc.Auth?.IsAdmin != true;
    public IAsyncRelayCommand Cancel { get; }

    /// <summary>
    /// Cancel's CanExecute reads IsBusy, so it must be re-raised here for the button to disable
    /// during a cancel.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => Cancel.NotifyCanExecuteChanged();

    // The table stores dates as `yyyy-MM-dd`.
    public static DateTime? Parse(string? iso) => DateTime.TryParseExact(iso, "yyyy-MM-dd",
        CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    // `sickness` is the current wire value; `sick` is an older one that old rows may still carry.
    // Treat both as sickness.
    public static string Describe(string? type) => type is "sickness" or "sick" ? "sickness" : type ?? "other";

    // The days a request is worth. A recorded day count wins. Where nothing was recorded this is
    // the calendar days spanned, weekends left out.
    public static int DaysOf(AbsenceRequest r)
    {
        // Any positive SickDays wins whatever the kind. Null or 0 falls through to counting.
        if (r.SickDays is > 0 and var n) return n;
        // With no parseable start the request is worth 0 days.
        if (Parse(r.StartDate) is not { } s) return 0;
        var e = Parse(r.EndDate) ?? s;
        var count = 0;
        // Both ends are included. A Friday-to-Monday span counts 2, and an end before the start
        // counts 0.
        for (var d = s; d <= e; d = d.AddDays(1))
            if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)) count++;
        return count;
    }
}
