using System.Globalization;
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Hr.Pay;

/// <summary>
/// The payroll reads and the one write: the roster and salaries through the <c>hr-actions</c>
/// function (as the home dashboards call it), brand names through <c>brands.list</c>, and a
/// person's adjustments from <c>salary_adjustments</c>.
/// </summary>
public static class HrPayApi
{
    private static Broker HrActions => new(Svc.Api, "hr-actions");

    public static Task<ApiResult<HrPayStaffResponse>> ListStaff()
        => HrActions.CallAsync<HrPayStaffResponse>("list-staff");

    public static Task<ApiResult<HrPayBrandsResponse>> Brands()
        => Svc.People.CallAsync<HrPayBrandsResponse>("brands.list");

    public static Task<ApiResult<HrPaySalaryResponse>> GetSalary(string userId)
        => HrActions.CallAsync<HrPaySalaryResponse>("get-salary", new { userId });

    public static Task<ApiResult<OkResponse>> UpdateSalary(string userId, HrPaySettings settings)
        => HrActions.CallAsync<OkResponse>("update-salary", new { userId, settings });

    public static Task<ApiResult<List<HrPayAdjustment>>> Adjustments(string userId)
        => Svc.Api.GetAsync<List<HrPayAdjustment>>(
            $"salary_adjustments?select=id,amount,period_month,reason&user_id=eq.{Uri.EscapeDataString(userId)}&order=period_month.desc");
}

/// <summary><c>list-staff</c>: <c>{staff:[{userId,name,brandId}]}</c>, or an <c>error</c>.</summary>
public sealed class HrPayStaffResponse
{
    public List<HrPayStaff>? Staff { get; set; }
    public string? Error { get; set; }
}

public sealed class HrPayStaff
{
    public string UserId { get; set; } = "";
    public string? Name { get; set; }
    public string? BrandId { get; set; }
}

public sealed class HrPayBrandsResponse
{
    public List<HubBrand>? Brands { get; set; }
}

/// <summary><c>get-salary</c>: <c>{settings}</c> (null when none is recorded), or an <c>error</c>.</summary>
public sealed class HrPaySalaryResponse
{
    public HrPaySettings? Settings { get; set; }
    public string? Error { get; set; }
}

/// <summary>One <c>staff_salary_settings</c> row, as read and as sent back.</summary>
public sealed class HrPaySettings
{
    [JsonPropertyName("pay_type")] public string? PayType { get; set; }
    [JsonPropertyName("pay_rate")] public double? PayRate { get; set; }
    [JsonPropertyName("daily_rate")] public double? DailyRate { get; set; }
    [JsonPropertyName("hours_per_day")] public double? HoursPerDay { get; set; }
    [JsonPropertyName("days_per_week")] public int? DaysPerWeek { get; set; }
    [JsonPropertyName("ssp_enabled")] public bool? SspEnabled { get; set; }
}

/// <summary>One <c>salary_adjustments</c> row.</summary>
public sealed class HrPayAdjustment
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("amount")] public double Amount { get; set; }
    [JsonPropertyName("period_month")] public string? PeriodMonth { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}

/// <summary>Money and numbers as the payroll page shows and reads them (pounds, en-GB).</summary>
public static class HrPayMoney
{
    private static readonly CultureInfo Gb = CultureInfo.GetCultureInfo("en-GB");

    /// <summary>"12.60", "£1,200" or a blank field (nothing, so 0).</summary>
    public static bool TryParse(string? text, out double value)
    {
        var t = (text ?? "").Trim().TrimStart('£').Trim();
        if (t.Length == 0) { value = 0; return true; }
        return double.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    public static string Format(double value) => value.ToString("C2", Gb);

    public static string Number(double value) => value.ToString("0.##", Gb);

    /// <summary>"+£150.00" / "−£42.50"; zero has no sign.</summary>
    public static string Signed(double value) =>
        (value > 0 ? "+" : value < 0 ? "−" : "") + Format(Math.Abs(value));

    /// <summary>The month a <c>period_month</c> names ("September 2026"); the raw text when unreadable.</summary>
    public static string Month(string? period) =>
        period is { Length: >= 7 } p && DateTime.TryParseExact(p[..7], "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var m)
            ? m.ToString("MMMM yyyy", Formats.Culture)
            : string.IsNullOrWhiteSpace(period) ? Loc.T("hr-pay.value.none") : period;
}
