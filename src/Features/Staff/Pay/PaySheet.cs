using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoVo.Desktop.Features.Staff.Pay;

/// <summary>
/// One <c>staff_salary_settings</c> row — the per-staff pay configuration, read-only here.
/// </summary>
public sealed class PaySettingsRow
{
    [JsonPropertyName("pay_type")] public string? PayType { get; set; }
    [JsonPropertyName("pay_rate")] public double? PayRate { get; set; }
    [JsonPropertyName("daily_rate")] public double? DailyRate { get; set; }
    [JsonPropertyName("hours_per_day")] public double? HoursPerDay { get; set; }
    [JsonPropertyName("days_per_week")] public double? DaysPerWeek { get; set; }
    [JsonPropertyName("ssp_enabled")] public bool? SspEnabled { get; set; }
}

/// <summary>One <c>salary_adjustments</c> row — a bonus or deduction on a given month.</summary>
public sealed class PayAdjustmentRow
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("amount")] public double Amount { get; set; }
    /// <summary>ISO date of the month start; the first seven characters are the
    /// month key <c>YYYY-MM</c> the staff member profile matches this row on.</summary>
    [JsonPropertyName("period_month")] public string? PeriodMonth { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}

/// <summary>One <c>system_settings</c> row — read for the payday hint. Global and
/// read-only.</summary>
public sealed class PaySystemSettingRow
{
    [JsonPropertyName("key")] public string? Key { get; set; }
    /// <summary>Usually <c>{"day": N}</c>, but accepted as a bare number or a numeric
    /// string too — older rows elsewhere have set it any of the three ways.</summary>
    [JsonPropertyName("value")] public JsonElement? Value { get; set; }
}

/// <summary>
/// Pay arithmetic that has no HTTP or Avalonia dependency.
/// </summary>
public static class PayMaths
{
    /// <summary>One fixed culture for every money string, like <c>Dates</c>.</summary>
    private static readonly System.Globalization.CultureInfo Gb =
        System.Globalization.CultureInfo.GetCultureInfo("en-GB");

    public static string Money(double value) => value.ToString("C2", Gb);

    /// <summary>
    /// The sign is added by hand around the absolute value, so the currency format never adds its
    /// own minus as well. Zero gets no sign.
    /// </summary>
    public static string SignedMoney(double value) =>
        (value > 0 ? "+" : value < 0 ? "−" : "") + Math.Abs(value).ToString("C2", Gb);

    /// <summary>A whole number asks no cent in the rate field, so drop the ".00".</summary>
    public static string Number(double value) => value.ToString("0.##", Gb);

    /// <summary>
    /// Trimmed and lower-cased first, so " Monthly " matches. Null, blank or an unlisted word gives
    /// Unknown, for which BasePay returns null.
    /// </summary>
    public static PayBasis Basis(string? payType) =>
        (payType ?? "").Trim().ToLowerInvariant() switch
        {
            "monthly" or "salary" or "annual" or "salaried" => PayBasis.Monthly,
            "daily" or "day" => PayBasis.Daily,
            "hourly" or "hour" => PayBasis.Hourly,
            _ => PayBasis.Unknown,
        };

    /// <summary>
    /// The first day of the month a <c>period_month</c> value names. The column is a
    /// timestamptz, so the portal first slices it to <c>YYYY-MM</c>; some rows carry a
    /// full ISO timestamp. Reading both makes the month match robust either way.
    /// </summary>
    public static DateTime? ParseMonth(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string text = raw.Trim();
        // Only the first seven characters are read here. Both "YYYY-MM" and a full ISO timestamp
        // therefore resolve to day 1 of that month, with no time-zone handling.
        if (text.Length >= 7 &&
            DateTime.TryParseExact(text[..7], "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime month))
            return new DateTime(month.Year, month.Month, 1);
        // Reached only when the first seven characters are not "yyyy-MM". The whole text is then
        // parsed as any invariant-culture date.
        if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime any))
            return new DateTime(any.Year, any.Month, 1);
        return null;
    }

    /// <summary>The Monday–Friday days in a month.</summary>
    public static int Weekdays(DateTime month)
    {
        int days = DateTime.DaysInMonth(month.Year, month.Month);
        int count = 0;
        for (int day = 1; day <= days; day++)
        {
            DayOfWeek d = new DateTime(month.Year, month.Month, day).DayOfWeek;
            if (d is not DayOfWeek.Saturday and not DayOfWeek.Sunday) count++;
        }
        return count;
    }

    /// <summary>
    /// Working days in a month from <c>days_per_week</c>, defaulting to five. A week of
    /// five or more days spans every weekday of the month; only a shorter week narrows
    /// the month, scaling its weekdays by days/5.
    /// </summary>
    public static int WorkingDays(DateTime month, double? daysPerWeek)
    {
        // Only a value above zero and at most seven counts as a week; null, zero, negative or
        // larger values fall back to five days.
        double perWeek = daysPerWeek is > 0 and <= 7 ? (daysPerWeek ?? 5) : 5;
        // Weeks over five days are capped at five, so six days still give the month's weekday
        // count. With 22 weekdays and 3 days a week: 22 × 3 / 5 = 13.2, which rounds to 13. With
        // 21 weekdays and 2.5 days: 10.5, which rounds away from zero to 11.
        return (int)Math.Round(
            Weekdays(month) * Math.Min(perWeek, 5) / 5, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The base pay for a month. Null without a usable rate: there is no base to show.
    /// </summary>
    public static double? BasePay(PaySettingsRow s, DateTime month)
    {
        switch (Basis(s.PayType))
        {
            // A monthly basis returns the rate unchanged; working days play no part.
            case PayBasis.Monthly when s.PayRate is > 0:
                return s.PayRate;
            case PayBasis.Daily when s.DailyRate is > 0:
                // A rate of 40 over 13 working days gives 520.
                return s.DailyRate * WorkingDays(month, s.DaysPerWeek);
            case PayBasis.Hourly when s.PayRate is > 0 && s.HoursPerDay is > 0:
                // Both rate and hours must be positive. 12 per hour × 7.5 hours × 22 days gives
                // 1980.
                return s.PayRate * s.HoursPerDay * WorkingDays(month, s.DaysPerWeek);
            default:
                return null;
        }
    }

    /// <summary>
    /// The payday is a number in the portal's system settings, tolerantly read: a bare
    /// number, a numeric string, or an object carrying it under <c>day</c> all occur.
    /// Null unless a usable whole number is there — and that is what the hint then
    /// falls back to a fixed month-end from, the same split the portal draws.
    /// </summary>
    public static int? PayoutDay(JsonElement? value)
    {
        if (value is not { } v) return null;
        switch (v.ValueKind)
        {
            // A number must fit an Int32 exactly; 15.5 fails and yields null. The range is not
            // checked here; PaydayIn handles out-of-range days.
            case JsonValueKind.Number when v.TryGetInt32(out int n):
                return n;
            // int.TryParse accepts surrounding whitespace, so " 25 " reads as 25.
            case JsonValueKind.String when int.TryParse(v.GetString(), out int s):
                return s;
            case JsonValueKind.Object when v.TryGetProperty("day", out JsonElement d) &&
                                           d.TryGetInt32(out int o):
                return o;
            default:
                return null;
        }
    }

    /// <summary>
    /// The payday within a month: clamped into the month, then rolled back off a
    /// weekend to the Friday before, as the portal's hint rolls it.
    /// </summary>
    public static DateTime PaydayIn(DateTime month, int? day)
    {
        int lastDay = DateTime.DaysInMonth(month.Year, month.Month);
        // A day from 1 to 31 is clamped to the month's length, so 31 in a 30-day month becomes the
        // 30th. Null or any other number means the last day.
        DateTime d = day is >= 1 and <= 31
            ? new DateTime(month.Year, month.Month, Math.Min(day.Value, lastDay))
            : new DateTime(month.Year, month.Month, lastDay);
        // This can cross into the month before. A 1st that falls on a Saturday becomes the
        // previous month's last Friday.
        while (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            d = d.AddDays(-1);
        return d;
    }

    /// <summary>
    /// The next payday: this month's if it has not yet passed, else next month's.
    /// </summary>
    public static DateTime NextPayday(DateTime today, int? day)
    {
        DateTime thisMonth = new(today.Year, today.Month, 1);
        DateTime payday = PaydayIn(thisMonth, day);
        // Compared against the date only, so a payday falling today is still "next".
        return payday >= today.Date ? payday : PaydayIn(thisMonth.AddMonths(1), day);
    }
}
