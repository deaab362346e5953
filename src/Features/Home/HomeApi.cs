namespace ZalvoVo.Desktop.Features.Home;

using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.Features.Staff.MyChildren;
using ZalvoVo.Desktop.Features.Consent.Mine;
using ZalvoVo.Desktop.Features.Admin.StaffAttendance;
using ZalvoVo.Desktop.Features.Panic;

/// <summary>
/// Every read this module makes, named once — the projections only shape what came back.
/// </summary>
public static class HomeApi
{
    private static Broker HrActions => new(Svc.Api, "hr-actions");

    /// <summary>Every count the admin home shows, from one call.</summary>
    public static Task<ApiResult<HomeAdminStats>> AdminStats()
        => Svc.Api.InvokeAsync<HomeAdminStats>("admin-stats", new { });

    /// <summary>
    /// Only threads with the "open" filter are listed.
    /// </summary>
    public static Task<ApiResult<HomeSupportList>> OpenSupportThreads()
        => Svc.Manage.CallAsync<HomeSupportList>("support.list", new { filter = "open" });

    public static Task<ApiResult<HomeConsentList>> ConsentForms()
        => Svc.Manage.CallAsync<HomeConsentList>("consent.list", null);

    public static Task<ApiResult<List<PanicAlertRow>>> OpenPanics()
        => PanicApi.OpenAsync();

    /// <summary>Pending absence approvals.</summary>
    public static Task<ApiResult<HomeAbsenceList>> PendingAbsence()
        => HrActions.CallAsync<HomeAbsenceList>("list-absence", null);

    /// <summary>Decided absences.</summary>
    public static Task<ApiResult<HomeAbsenceList>> AbsenceHistory()
        => HrActions.CallAsync<HomeAbsenceList>("list-absence-history", null);

    /// <summary><c>hr-actions list-staff</c>: the staff roster.</summary>
    public static Task<ApiResult<StaffAttendanceStaffList>> StaffList()
        => HrActions.CallAsync<StaffAttendanceStaffList>("list-staff", null);

    /// <summary>The staff register for one day.</summary>
    public static Task<ApiResult<List<HomeStaffMark>>> StaffMarks(string day)
        => Svc.Api.GetAsync<List<HomeStaffMark>>($"staff_attendance?select=staff_id,status,time_slot,arrived_at,departed_at&date=eq.{day}");

    /// <summary>Every active child of one brand, by name.</summary>
    public static Task<ApiResult<List<HubChild>>> ChildrenForStaff(string brandId)
        => Svc.Api.GetAsync<List<HubChild>>(
            $"children?select=id,display_name,status,photo_url,brand_id,location_id,schedule" +
            $"&status=eq.active&brand_id=eq.{Esc(brandId)}&order=display_name.asc");


    /// <summary>
    /// The list is unwrapped from the response; an error passes through Map unchanged.
    /// </summary>
    public static async Task<ApiResult<List<HubChild>>> ChildrenViaBroker()
        => (await Svc.People.CallAsync<HomeChildrenList>("children.list", null)).Map(r => r.Children);

    /// <summary>The children linked to this guardian, with the child row embedded.</summary>
    public static Task<ApiResult<List<HomeGuardianLink>>> MyChildren(string userId)
        => Svc.Api.GetAsync<List<HomeGuardianLink>>($"child_guardians?select=child_id,child:child_id(id,display_name,status,photo_url,brand_id,location_id,schedule)&user_id=eq.{Esc(userId)}");

    /// <summary>One day's attendance marks, optionally narrowed to the given children.</summary>
    public static Task<ApiResult<List<MyChildMark>>> Marks(
        string day,
        IEnumerable<string>? childIds = null)
    {
        // Duplicate ids are sent once; null or empty ids mean no child filter, so every mark for
        // the day comes back.
        var ids = childIds?.Distinct().ToList();
        // For ids "a" and "b" this gives "&child_id=in.(a,b)"; each id is escaped, the separating
        // commas are not.
        var scope = ids is { Count: > 0 } ? $"&child_id=in.({string.Join(',', ids.Select(Esc))})" : "";
        return Svc.Api.GetAsync<List<MyChildMark>>($"attendance?select=child_id,status,time_slot,arrived_at&date=eq.{day}{scope}");
    }

    public static Task<ApiResult<List<HomeTermDate>>> TermDates()
        => Svc.Api.GetAsync<List<HomeTermDate>>("term_dates?select=start_date,end_date,half_term_start,half_term_end,pd_days&order=start_date.asc");

    /// <summary>
    /// The family dashboard calls this only with a non-empty list.
    /// </summary>
    public static Task<ApiResult<List<HomeNamedRow>>> Locations(IEnumerable<string> ids)
        => Svc.Api.GetAsync<List<HomeNamedRow>>($"locations?select=id,name,street_number,street_name&id=in.({string.Join(',', ids.Distinct().Select(Esc))})");

    /// <summary>Brand names for the given ids.</summary>
    public static Task<ApiResult<List<HomeNamedRow>>> Brands(IEnumerable<string> ids)
        => Svc.Api.GetAsync<List<HomeNamedRow>>($"brands?select=id,name&id=in.({string.Join(',', ids.Distinct().Select(Esc))})");

    public static Task<ApiResult<ConsentMineResponse>> MyForms()
        => Svc.Manage.CallAsync<ConsentMineResponse>("consent.mine", null);

    /// <summary>
    /// Percent-encodes a value so a comma or ampersand inside it can't split the filter; e.g. "a,b"
    /// becomes "a%2Cb".
    /// </summary>
    private static string Esc(string s) => Uri.EscapeDataString(s);
}

/// <summary>
/// Maps the value of a successful result and carries an error across unchanged.
/// </summary>
public static class HomeResult
{
    /// <summary>
    /// f runs only on success; a result that is neither Ok nor Error throws.
    /// </summary>
    public static ApiResult<TOut> Map<TIn, TOut>(this ApiResult<TIn> r, Func<TIn, TOut> f) => r switch
    {
        ApiResult<TIn>.Ok ok       => new ApiResult<TOut>.Ok(f(ok.Value)),
        ApiResult<TIn>.Error error => new ApiResult<TOut>.Error(error.Message, error.Status, error.Offline),
        _ => throw new InvalidOperationException(),
    };
}
