using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Hr.Pay;

/// <summary>One roster row: a person joined to the pay settings read for them. A Settings of
/// <c>null</c> with <see cref="LoadFailed"/> false is the "no pay settings recorded yet" case,
/// distinct from a failed read.</summary>
public sealed partial class HrPayRow : ObservableObject
{
    public HrPayRow(HrPayStaff staff, string brandName)
    {
        // UserId is copied unchanged and identifies the row; Name may be substituted, so it is not
        // a key.
        UserId = staff.UserId;
        // A blank name is replaced so the row never shows an empty name; other names are trimmed.
        Name = string.IsNullOrWhiteSpace(staff.Name) ? Loc.T("hr-pay.unnamed") : staff.Name.Trim();
        BrandName = brandName;
        // First letter of up to the first two space-separated words, upper-cased: "ann marie lee"
        // gives "AM", and a single word gives one letter.
        Initials = new string(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray());
    }

    public string UserId { get; }
    public string Name { get; }
    public string BrandName { get; }
    public string Initials { get; }

    /// <summary>Filled once the settings read has returned for this row (either way).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BasisLabel), nameof(RateLabel), nameof(RateSort),
        nameof(IsNotSetUp), nameof(IsSetUp), nameof(SspLabel),
        nameof(IsMonthly), nameof(IsHourly), nameof(IsDaily), nameof(HoursLabel), nameof(DailyLabel))]
    private HrPaySettings? _settings;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BasisLabel), nameof(RateLabel), nameof(IsNotSetUp),
        nameof(IsSetUp), nameof(SspLabel), nameof(IsPending), nameof(IsFailed),
        nameof(IsMonthly), nameof(IsHourly), nameof(IsDaily), nameof(HoursLabel), nameof(DailyLabel))]
    private bool _loaded;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BasisLabel), nameof(RateLabel), nameof(IsFailed),
        nameof(IsNotSetUp))]
    private bool _loadFailed;

    /// <summary>
    /// The four states are exclusive. A row is pending until the read returns, then it is exactly
    /// one of failed, not set up or set up.
    /// </summary>
    public bool IsPending => !Loaded;
    public bool IsFailed => Loaded && LoadFailed;
    /// <summary>
    /// Null settings after a successful read means nothing is recorded yet, not an error.
    /// </summary>
    public bool IsNotSetUp => Loaded && !LoadFailed && Settings is null;
    public bool IsSetUp => Loaded && !LoadFailed && Settings is not null;

    // The basis string, lower-cased for comparison.
    private string Basis => Settings?.PayType?.Trim().ToLowerInvariant() ?? "";

    /// <summary>
    /// Several spellings count as a monthly basis. The comparison runs after trimming and
    /// lower-casing, so "Salary" and " ANNUAL " both match.
    /// </summary>
    public bool IsMonthly => IsSetUp && Basis is "monthly" or "salary" or "salaried" or "annual";

    /// <summary>
    /// Exact match after trimming and lower-casing, so " Hourly " counts as hourly.
    /// </summary>
    public bool IsHourly => IsSetUp && Basis == "hourly";

    /// <summary>
    /// As with hourly, any other spelling such as "per day" does not count as daily.
    /// </summary>
    public bool IsDaily => IsSetUp && Basis == "daily";

    /// <summary>The basis, in words — "monthly" / "hourly" / "daily". Unknown basis strings pass
    /// through title-cased rather than being guessed; "not_set_up"/"unavailable" are the read's outcomes.</summary>
    public string BasisLabel => Loaded
        ? LoadFailed ? Loc.T("hr-pay.basis.unavailable")
            : Settings is null ? Loc.T("hr-pay.basis.not_set") : BasisName(Settings.PayType)
        : Loc.T("hr-pay.loading_short");

    /// <summary>Human name of a <c>pay_type</c> basis string.</summary>
    public static string BasisName(string? payType) => (payType ?? "").Trim().ToLowerInvariant() switch
    {
        "monthly" => Loc.T("hr-pay.basis.monthly"),
        "hourly" => Loc.T("hr-pay.basis.hourly"),
        "daily" => Loc.T("hr-pay.basis.daily"),
        "" => Loc.T("hr-pay.basis.monthly"),   // an unrecorded basis reads as monthly
        _ => CultureInfo.GetCultureInfo("en-GB").TextInfo.ToTitleCase(payType!.Trim().ToLowerInvariant())
    };

    /// <summary>The per-period suffix for <see cref="BasisName"/> ("/month", "/hour", "/day");
    /// any basis other than hourly or daily reads as "/month".</summary>
    public static string PerUnit(string? payType) => (payType ?? "").Trim().ToLowerInvariant() switch
    {
        "hourly" => Loc.T("hr-pay.per.hour"),
        "daily" => Loc.T("hr-pay.per.day"),
        _ => Loc.T("hr-pay.per.month")
    };

    // ---- Derived presentation ---------------------------------------------------------------

    /// <summary>The figure and its basis, in sentence case ("£2,400.00 / month").
    /// "—" outside the configured state.</summary>
    public string RateLabel => IsSetUp
        ? Loc.T("hr-pay.rate_per", HrPayMoney.Format(Settings!.PayRate ?? 0), PerUnit(Settings.PayType))
        : "—";

    /// <summary>The numeric basis rate, for the column's numeric sort (text sort reads
    /// 9 &gt; 1000). <c>-1</c> for not-set-up keeps those rows together at an end rather than
    /// scattered among real rates.</summary>
    public double RateSort => Settings?.PayRate ?? -1;

    /// <summary>The daily rate ("£160.00"), or "—" when not set up or without a positive daily rate.</summary>
    public string DailyLabel => IsSetUp && (Settings!.DailyRate ?? 0) > 0
        ? HrPayMoney.Format(Settings.DailyRate!.Value) : "—";

    /// <summary>Hours per day and days per week ("7.4 h / 5 days"), or "—" when unconfigured.</summary>
    public string HoursLabel => IsSetUp
        ? Loc.T("hr-pay.hours_days", HrPayMoney.Number(Settings!.HoursPerDay ?? 0), Settings.DaysPerWeek ?? 5)
        : "—";

    /// <summary>SSP standing, as the table shows it.</summary>
    public string SspLabel => IsSetUp
        ? Settings!.SspEnabled != false ? Loc.T("hr-pay.ssp.on") : Loc.T("hr-pay.ssp.off")
        : "—";
}

/// <summary>One payroll correction in the selected person's history — read-only.</summary>
public sealed class HrPayAdjustmentRow
{
    public HrPayAdjustmentRow(HrPayAdjustment a)
    {
        Month = HrPayMoney.Month(a.PeriodMonth);
        Amount = HrPayMoney.Signed(a.Amount);
        // A zero amount counts as a credit, so exactly one of IsCredit and IsDeduction is always
        // true. For example, 0.00 gives a credit, and -12.50 gives a deduction.
        IsCredit = a.Amount >= 0;
        IsDeduction = a.Amount < 0;
        // A blank or whitespace reason shows the placeholder text; a written reason is shown
        // trimmed.
        Reason = string.IsNullOrWhiteSpace(a.Reason) ? Loc.T("hr-pay.adj.no_reason") : a.Reason.Trim();
    }

    /// <summary>The payroll month being corrected.</summary>
    public string Month { get; }

    /// <summary>The signed amount.</summary>
    public string Amount { get; }

    /// <summary>True when the correction credits the person.</summary>
    public bool IsCredit { get; }

    /// <summary>True when the correction deducts.</summary>
    public bool IsDeduction { get; }

    /// <summary>The written reason, or "no reason recorded".</summary>
    public string Reason { get; }
}

/// <summary>A basis option for the filter chips — <c>Value</c> is the exact
/// <c>pay_type</c> string compared against; <c>Label</c> is the human word shown.</summary>
public sealed record HrPayBasisOption(string Value, string Label)
{
    /// <summary>The chip text ("Hourly") — what the filter row actually draws.</summary>
    public override string ToString() => Label;
}
