using System.Net;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using static ZalvoVo.Desktop.Core.Svc;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>PostgREST reads for the child record's Observations tab.</summary>
internal static class ObservationsApi
{
    // Every column the cards and the filters read — nothing else.
    private const string FullColumns =
        "id,child_id,staff_id,date,content,mood_score,mood_label,zone,curriculum,learning_objective,food,drink,created_at";

    /// <summary>The fallback column set when the full select is rejected.</summary>
    private const string BaseColumns = "id,child_id,staff_id,date,content,mood_score,mood_label,created_at";

    /// <summary>
    /// Escaping keeps an id containing '&amp;', '=' or ',' from breaking the PostgREST filter.
    /// </summary>
    private static string Eq(string v) => "eq." + Uri.EscapeDataString(v);

    /// <summary>Every observation for a child, newest day first.</summary>
    public static async Task<ApiResult<List<ObservationRow>>> ObservationsAsync(string childId,
        CancellationToken ct = default)
    {
        // The fallback reuses the same filter, order and limit, so both selects return the same
        // rows. Observations beyond the newest 300 are never loaded.
        var q = $"&child_id={Eq(childId)}&order=date.desc,created_at.desc&limit=300";
        var r = await Api.GetAsync<List<ObservationRow>>($"observations?select={FullColumns}{q}", ct);
        // Only a schema rejection (400) retries with the base columns.
        if (r is ApiResult<List<ObservationRow>>.Error { Status: (int)HttpStatusCode.BadRequest })
        {
            Log.Warn("child-sec-observations: full observation columns rejected; using the base set");
            // Base-set rows deserialize with zone, curriculum, learning objective, food and drink
            // as null, so those chips hide.
            r = await Api.GetAsync<List<ObservationRow>>($"observations?select={BaseColumns}{q}", ct);
        }

        // Any other error, or a failure of the fallback, is returned unchanged to the caller.
        return r;
    }

    /// <summary>Photos of the child, newest first. <c>image_url</c>/<c>image_path</c> feed
    /// <see cref="ChildPhotoRow.Url"/>.</summary>
    public static Task<ApiResult<List<ChildPhotoRow>>> PhotosAsync(string childId, CancellationToken ct = default)
        => Api.GetAsync<List<ChildPhotoRow>>(
            $"child_photos?select=id,image_path,image_url,caption,created_at"
            + $"&child_id={Eq(childId)}&order=created_at.desc&limit={Photos.ChildPhotosApi.Limit}", ct);

    /// <summary>The child's mood check-ins, newest first.</summary>
    public static Task<ApiResult<List<MoodCheckinRow>>> CheckinsAsync(string childId,
        CancellationToken ct = default)
        => Api.GetAsync<List<MoodCheckinRow>>(
            $"mood_checkins?select=id,child_id,mood,emoji,at&child_id={Eq(childId)}&order=at.desc&limit=120", ct);

    /// <summary>The child's attendance for one day.</summary>
    public static Task<ApiResult<List<AttendanceRow>>> AttendanceOnAsync(string childId, DateOnly day,
        CancellationToken ct = default)
        => Api.GetAsync<List<AttendanceRow>>(
            $"attendance?select=id,date,status,time_slot,notes&child_id={Eq(childId)}&date={Eq(ObsDates.Iso(day))}", ct);
}
