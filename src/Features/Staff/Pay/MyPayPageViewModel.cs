/*
 * Builds the signed-in staff member's own pay page: a basis and rate summary, the next payday, a
 * capped history of salary adjustments, and a gross estimate for the payday's month. LoadAsync
 * first passes a re-authentication gate, then starts three API reads at once and hands the results
 * to Show. Show rebuilds every displayed text, flag and collection on each call. When the page is
 * left, loaded data is wiped and a flag makes the next activation reload it. A capture-protection
 * handle is held between activation and deactivation, and design mode renders sample data through
 * the same Show path.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform.Desktop;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Staff.Pay;

[NavFeature("my-pay", TitleKey = "staff-pay.nav", Icon = "CashCheck", Section = NavSection.Account, Order = 65,
    Roles = new[] { "staff", "hr" })]
public sealed partial class MyPayPageViewModel : PageViewModel
{
    /// Adjustment lines read – bounded so a long history can't page without limit.
    private const int AdjustmentLimit = 24;

    /// True while the re-authentication challenge is unanswered – nothing of the pay slip is shown.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowContent))]
    private bool _isLocked;

    // Set true only at the end of Show and false by Clear, so together with IsLocked it decides
    // ShowContent.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowContent))]
    private bool _hasData;

    // Section flags that Clear resets and Show sets from what the rows actually contained.
    [ObservableProperty] private bool _hasSettings;
    [ObservableProperty] private bool _hasEstimate;
    [ObservableProperty] private bool _hasAdjustments;

    // Show writes every one of these strings on each call, in both the settings-present and
    // settings-missing branches, so no text from an earlier render survives a re-render.
    [ObservableProperty] private string _basisText = "";
    [ObservableProperty] private string _basisCaption = "";
    [ObservableProperty] private string _rateText = "";
    [ObservableProperty] private string _rateCaption = "";
    [ObservableProperty] private string _paydayText = "";
    [ObservableProperty] private string _paydayCaption = "";
    [ObservableProperty] private string _estimateText = "";
    [ObservableProperty] private string _estimateCaption = "";
    [ObservableProperty] private string _estimateTitle = "";
    [ObservableProperty] private string _estimateNote = "";
    [ObservableProperty] private string _adjustmentsCaption = "";
    /// Set when the salary-adjustment read didn't arrive – the settings are still shown
    /// above it, so the slip says it is partial rather than reading as complete but empty.
    [ObservableProperty] private string? _partialNote;

    /// Whether the pay slip itself is displayed – once its contents have been loaded and
    /// while the challenge is answered.
    public bool ShowContent => HasData && !IsLocked;

    // Records that OnDeactivated wiped a loaded slip, so OnActivated knows to load it again.
    private bool _clearedOnLeave;
    // Handle from CaptureProtection.Request, kept only while the page is active and disposed on
    // deactivation.
    private IDisposable? _captureShield;

    // Details, Breakdown and Adjustments are emptied by Clear and refilled by Show.
    public ObservableCollection<PayDetailRow> Details { get; } = new();
    public ObservableCollection<PayBreakdownLine> Breakdown { get; } = new();
    public ObservableCollection<PayAdjustmentItem> Adjustments { get; } = new();

    protected override string TitleKey => "staff-pay.title";
    public override string Subtitle => Loc.T("staff-pay.subtitle");

    protected override async Task LoadAsync()
    {
        // A refused challenge wipes anything already shown and locks the page before any pay data
        // is requested.
        if (!await Reauth.RequireAsync("pay", Loc.T("staff-pay.reauth.reason"), false))
        {
            Clear();
            IsLocked = true;
            return;
        }
        // Unlocks only after the challenge passes, so ShowContent cannot turn true while it is
        // unanswered.
        IsLocked = false;

        var userId = Auth.UserId;
        // Without a user id no query can be scoped, so this stops with an error before any request
        // is sent.
        if (string.IsNullOrEmpty(userId))
        {
            ErrorMessage = Loc.T("staff-pay.error.no_user");
            return;
        }
        // Escaped because the id is placed directly inside the query strings below.
        var encoded = Uri.EscapeDataString(userId);

        // All three requests are started before anything is awaited, so they run concurrently.
        var settingsTask = Api.GetAsync<List<PaySettingsRow>>(
            $"staff_salary_settings?select=*&user_id=eq.{encoded}&limit=1");
        var adjustmentsTask = Api.GetAsync<List<PayAdjustmentRow>>(
            $"salary_adjustments?select=id,amount,period_month,reason&user_id=eq.{encoded}&order=period_month.desc&limit={AdjustmentLimit}");
        var payoutTask = Api.GetAsync<List<PaySystemSettingRow>>(
            "system_settings?select=key,value&key=eq.salary_payout_day");

        // After WhenAll, reading .Result on each task returns at once instead of blocking.
        await Task.WhenAll(settingsTask, adjustmentsTask, payoutTask);

        var settings = settingsTask.Result;
        // A failed settings read is fatal: the slip is cleared and the API's error message is
        // shown instead.
        if (settings is not ApiResult<List<PaySettingsRow>>.Ok settingsOk)
        {
            Clear();
            ErrorMessage = settings.ErrorMessage;
            return;
        }

        // Adjustments are optional from here: if that read fails we still show the
        // settings, and say the screen is partial rather than blanking pay for a
        // transient read error. Settings are the read that decides whether there is
        // anything for this user at all, so they stay fatal.
        var adjustments = adjustmentsTask.Result.ValueOrDefault;
        // A failed payout read gives null here, and an empty result gives null from
        // FirstOrDefault; in both cases PayoutDay receives null.
        var payoutEntry = payoutTask.Result.ValueOrDefault;
        JsonElement? payoutValue = payoutEntry is null
            ? null
            : payoutEntry.FirstOrDefault()?.Value;

        // When the settings call succeeds but returns no row, s is null and Show takes its
        // "missing settings" branch.
        Show(settingsOk.Value.FirstOrDefault(), adjustments ?? new List<PayAdjustmentRow>(),
            PayMaths.PayoutDay(payoutValue), Formats.Today);
        // Only a failed adjustments read (null) sets the note; a successful read with zero rows
        // leaves it null.
        PartialNote = adjustments is null ? Loc.T("staff-pay.partial.adjustments") : null;
    }

    /// <summary>Coming back after the slip was cleared on leave, loads it again.</summary>
    public override void OnActivated()
    {
        // Requested only once per activation, because a handle that is already held is kept.
        if (!DesignMode && _captureShield is null)
            _captureShield = CaptureProtection.Request();
        // Reloads only when deactivation actually cleared loaded data.
        if (!_clearedOnLeave || DesignMode) return;
        _clearedOnLeave = false;
        RefreshCommand.Execute(null);
    }

    public override void OnDeactivated()
    {
        _captureShield?.Dispose();
        _captureShield = null;

        // A locked, failed or not-yet-loaded page has nothing to wipe, so it is not flagged for
        // reload.
        if (DesignMode || !HasData) return;
        Clear();
        _clearedOnLeave = true;
    }

    // Unlock runs the same refresh command that OnActivated uses.
    [RelayCommand]
    private void Unlock() => RefreshCommand.Execute(null);

    // Resets collections and flags but leaves the text properties alone; Show overwrites them
    // anyway.
    private void Clear()
    {
        Details.Clear();
        Breakdown.Clear();
        Adjustments.Clear();
        HasData = HasSettings = HasEstimate = HasAdjustments = false;
        // Set to false so a cleared or locked page does not show the empty state.
        IsEmpty = false;
        PartialNote = null;
    }

    /// <summary>Renders the pay slip from the raw settings row and adjustment lines.</summary>
    private void Show(PaySettingsRow? s, List<PayAdjustmentRow> adjustments, int? payoutDay, DateTime today)
    {
        // Clearing first means a second render does not append duplicate rows.
        Clear();

        // The estimate and the "this month" marks use the month containing the next payday, not
        // today's month.
        var payday = PayMaths.NextPayday(today, payoutDay);
        var month = new DateTime(payday.Year, payday.Month, 1);
        var monthName = month.ToString("MMMM", Formats.Culture);

        // ---------- basis ----------
        HasSettings = s != null;
        var basis = PayMaths.Basis(s?.PayType);
        if (s != null)
        {
            // An unrecognised pay type is shown as written, with only its first letter raised, so
            // "weekly" becomes "Weekly".
            BasisText = basis switch
            {
                PayBasis.Monthly => Loc.T("staff-pay.basis.monthly"),
                PayBasis.Daily => Loc.T("staff-pay.basis.daily"),
                PayBasis.Hourly => Loc.T("staff-pay.basis.hourly"),
                _ => string.IsNullOrWhiteSpace(s.PayType)
                    ? Loc.T("staff-pay.value.not_set")
                    : char.ToUpper(s.PayType![0], Formats.Culture) + s.PayType[1..],
            };
            // The "is > 0" pattern treats null, zero and negative values alike as unknown.
            BasisCaption = s.DaysPerWeek is > 0
                ? Loc.T("staff-pay.basis.caption", PayMaths.Number(s.DaysPerWeek!.Value))
                : Loc.T("staff-pay.basis.caption_unknown");

            (RateText, RateCaption) = basis switch
            {
                PayBasis.Monthly => s.PayRate is > 0
                    ? (PayMaths.Money(s.PayRate!.Value), Loc.T("staff-pay.rate.per_month"))
                    : (Loc.T("staff-pay.value.none"), Loc.T("staff-pay.rate.not_set")),
                PayBasis.Daily => s.DailyRate is > 0
                    ? (PayMaths.Money(s.DailyRate!.Value), Loc.T("staff-pay.rate.per_day"))
                    : (Loc.T("staff-pay.value.none"), Loc.T("staff-pay.rate.not_set")),
                PayBasis.Hourly => s.PayRate is > 0
                    ? (PayMaths.Money(s.PayRate!.Value),
                        s.HoursPerDay is > 0
                            ? Loc.T("staff-pay.rate.per_hour_days", PayMaths.Number(s.HoursPerDay!.Value))
                            : Loc.T("staff-pay.rate.per_hour"))
                    : (Loc.T("staff-pay.value.none"), Loc.T("staff-pay.rate.not_set")),
                _ => (Loc.T("staff-pay.value.none"), Loc.T("staff-pay.rate.not_set")),
            };

            // Monthly and hourly bases both read PayRate, and only daily reads DailyRate. For that
            // reason the PayRate row's label switches on the basis, while the daily rate, hours
            // and days rows are listed whatever the basis is.
            Details.Add(new PayDetailRow(Loc.T("staff-pay.detail.basis"), BasisText));
            Details.Add(new PayDetailRow(
                Loc.T(basis == PayBasis.Hourly ? "staff-pay.detail.hourly_rate" : "staff-pay.detail.monthly_rate"),
                s.PayRate is > 0 ? PayMaths.Money(s.PayRate!.Value) : Loc.T("staff-pay.value.not_set")));
            Details.Add(new PayDetailRow(Loc.T("staff-pay.detail.daily_rate"),
                s.DailyRate is > 0 ? PayMaths.Money(s.DailyRate!.Value) : Loc.T("staff-pay.value.not_set")));
            Details.Add(new PayDetailRow(Loc.T("staff-pay.detail.hours_per_day"),
                s.HoursPerDay is > 0 ? Loc.T("staff-pay.value.hours", PayMaths.Number(s.HoursPerDay!.Value))
                    : Loc.T("staff-pay.value.not_set")));
            Details.Add(new PayDetailRow(Loc.T("staff-pay.detail.days_per_week"),
                s.DaysPerWeek is > 0 ? PayMaths.Number(s.DaysPerWeek!.Value) : Loc.T("staff-pay.value.not_set")));
            // The SSP row appears only when the flag is explicitly true or false, never when it is
            // null.
            if (s.SspEnabled is { } ssp)
                Details.Add(new PayDetailRow(Loc.T("staff-pay.detail.ssp"), Loc.T(ssp ? "staff-pay.value.yes" : "staff-pay.value.no")));
        }
        else
        {
            // No settings row exists, so placeholders are shown and no Details rows are added.
            BasisText = Loc.T("staff-pay.value.not_set");
            BasisCaption = Loc.T("staff-pay.basis.caption_missing");
            RateText = Loc.T("staff-pay.value.none");
            RateCaption = Loc.T("staff-pay.rate.not_set");
        }

        // ---------- payday ----------
        var indays = (payday - today.Date).Days;
        PaydayText = Formats.DayMonth(payday);
        // The caption depends on how many days away the payday is. Zero reads "today" and one
        // reads "tomorrow". Any other count, such as 3, reads the payday's weekday and the number
        // 3.
        PaydayCaption = indays switch
        {
            1 => Loc.T("staff-pay.payday.tomorrow"),
            0 => Loc.T("staff-pay.payday.today"),
            _ => Loc.T("staff-pay.payday.in_days",
                Formats.Weekday(payday, false), indays),
        };

        // ---------- adjustment history ----------
        var parsed = adjustments
            .Select(a => (row: a, month: PayMaths.ParseMonth(a.PeriodMonth)))
            .OrderByDescending(x => x.month ?? DateTime.MinValue)
            .ToList();
        // Rows are sorted newest first by parsed month. Rows whose month cannot be parsed sort as
        // DateTime.MinValue and so fall to the end.
        foreach (var (a, when) in parsed)
        {
            // The month label falls back from the formatted parsed month, to the raw PeriodMonth
            // string, to "none".
            Adjustments.Add(new PayAdjustmentItem
            {
                Month = when?.ToString("MMMM yyyy", Formats.Culture) ?? a.PeriodMonth ?? Loc.T("staff-pay.value.none"),
                Reason = string.IsNullOrWhiteSpace(a.Reason) ? Loc.T("staff-pay.adjust.no_reason") : a.Reason.Trim(),
                Amount = PayMaths.SignedMoney(a.Amount),
                IsCredit = a.Amount > 0,
                IsDebit = a.Amount < 0,
                IsThisMonth = when == month,
            });
        }
        HasAdjustments = Adjustments.Count > 0;
        // A count that reaches the request limit (24) gets the limit caption, because older rows
        // may exist that were never read.
        AdjustmentsCaption = Adjustments.Count == 0
            ? Loc.T("staff-pay.adjust.none")
            : Adjustments.Count >= AdjustmentLimit
                ? Loc.T("staff-pay.adjust.caption_limit", AdjustmentLimit)
                : Loc.T(Adjustments.Count == 1 ? "staff-pay.adjust.caption_one" : "staff-pay.adjust.caption",
                    Adjustments.Count);

        // ---------- this month's estimate ----------
        EstimateTitle = Loc.T("staff-pay.estimate.title", monthName);

        // Only rows whose parsed month equals the first day of the payday month count toward the
        // estimate. In the design data that is a1 and a2: 75.60 − 18.00 = 57.60.
        var thisMonth = parsed.Where(x => x.month == month).Select(x => x.row).ToList();
        var monthlyAdjustment = thisMonth.Sum(a => a.Amount);

        // BasePay returning null means there is no base to estimate from, so HasEstimate stays
        // false.
        double? baseMonthly = s is null ? null : PayMaths.BasePay(s, month);
        HasEstimate = baseMonthly is not null;

        if (baseMonthly is { } baseAmount && s is not null)
        {
            // Used both in the daily and hourly basis labels and in the note under the estimate.
            var working = PayMaths.WorkingDays(month, s.DaysPerWeek);
            var basisLabel = basis switch
            {
                PayBasis.Monthly => Loc.T("staff-pay.estimate.base_monthly"),
                PayBasis.Daily => Loc.T("staff-pay.estimate.base_daily", working, PayMaths.Money(s.DailyRate.GetValueOrDefault())),
                _ => Loc.T("staff-pay.estimate.base_hourly", working, PayMaths.Number(s.HoursPerDay.GetValueOrDefault()), PayMaths.Money(s.PayRate.GetValueOrDefault())),
            };

            // The third argument is true only for the total line, and the fourth only for a
            // negative adjustment.
            Breakdown.Add(new PayBreakdownLine(basisLabel, PayMaths.Money(baseAmount), false, false));
            foreach (var a in thisMonth)
                Breakdown.Add(new PayBreakdownLine(
                    string.IsNullOrWhiteSpace(a.Reason) ? Loc.T("staff-pay.adjust.no_reason") : a.Reason.Trim(),
                    PayMaths.SignedMoney(a.Amount), false, a.Amount < 0));
            // With no adjustments this month, a zero line keeps the breakdown from jumping
            // straight from base to total.
            if (thisMonth.Count == 0)
                Breakdown.Add(new PayBreakdownLine(Loc.T("staff-pay.estimate.no_adjustments"),
                    PayMaths.Money(0), false, false));

            // Gross total is the base plus the signed sum of this month's adjustments, for example
            // base + 57.60 with the design data.
            var total = baseAmount + monthlyAdjustment;
            Breakdown.Add(new PayBreakdownLine(Loc.T("staff-pay.estimate.total"), PayMaths.Money(total), true, false));

            EstimateText = PayMaths.Money(total);
            EstimateCaption = Loc.T("staff-pay.estimate.caption_gross");
            // For non-monthly bases, the note compares the month's weekdays with the working days
            // used.
            EstimateNote = basis == PayBasis.Monthly
                ? Loc.T("staff-pay.estimate.note_monthly")
                : Loc.T("staff-pay.estimate.note_days", PayMaths.Weekdays(month), working);
        }
        else
        {
            // Settings are present but no base could be computed, or settings are missing; the
            // caption says which case applies.
            EstimateText = Loc.T("staff-pay.value.none");
            EstimateCaption = Loc.T(s is null ? "staff-pay.estimate.caption_missing" : "staff-pay.estimate.caption_unknown");
            EstimateNote = "";
        }

        HasData = true;
        // Empty only when there is neither a settings row nor any adjustment, even though the slip
        // itself was rendered.
        IsEmpty = s == null && Adjustments.Count == 0;
    }

    // Renders a sample slip through Show with a fixed payout day of 28, so the designer shows real
    // layout paths.
    public override void ApplyDesignData()
    {
        // Formats any date as the first of its month, in the year-month-day form the adjustment
        // rows carry.
        static string P(DateTime d) => d.ToString("yyyy-MM-01");

        var today = Formats.Today;
        var payday = PayMaths.NextPayday(today, 28);
        var month = new DateTime(payday.Year, payday.Month, 1);

        // a1 and a2 fall in the payday month and feed the estimate, while a7's null reason
        // exercises the no-reason label.
        Show(
            new PaySettingsRow
            {
                PayType = "hourly", PayRate = 12.60, DailyRate = 94.50,
                HoursPerDay = 7.5, DaysPerWeek = 4, SspEnabled = true,
            },
            new List<PayAdjustmentRow>
            {
                new() { Id = "a1", Amount = 75.60, PeriodMonth = P(month), Reason = "Overtime – parents' evening (6 h)" },
                new() { Id = "a2", Amount = -18.00, PeriodMonth = P(month), Reason = "Uniform – second fleece" },
                new() { Id = "a3", Amount = 120.00, PeriodMonth = P(month.AddMonths(-1)), Reason = "Holiday pay top-up" },
                new() { Id = "a4", Amount = 94.50, PeriodMonth = P(month.AddMonths(-2)), Reason = "Training day – paediatric first aid" },
                new() { Id = "a5", Amount = -40.00, PeriodMonth = P(month.AddMonths(-3)), Reason = "Overpayment recovery (2 of 3)" },
                new() { Id = "a6", Amount = -40.00, PeriodMonth = P(month.AddMonths(-4)), Reason = "Overpayment recovery (1 of 3)" },
                new() { Id = "a7", Amount = 37.80, PeriodMonth = P(month.AddMonths(-4)), Reason = null },
            },
            28, today);
    }
}
