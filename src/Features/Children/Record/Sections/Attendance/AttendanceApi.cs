using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

/// <summary>
/// Everything the <b>Attendance</b> section reads from the database and writes to it.
/// <para>
/// All calls go through the host's <b>session-bound PostgREST</b> client (<see cref="Api"/>). That
/// client carries the signed-in user's own JWT, so row-level security decides what each read and
/// write may do.
/// </para>
/// <para>
/// The home and setting window bands come from <c>system_settings</c>. If that read fails, the
/// default bands are shown instead.
/// </para>
/// </summary>
public static class AttendanceApi
{
    /// <summary>Every term date, oldest first.</summary>
    public static Task<ApiResult<List<AttendanceTermDate>>?> Terms() => Api.GetAsync<List<AttendanceTermDate>>(
        "term_dates?select=*&order=start_date.asc");

    /// <summary>
    /// One child's attendance rows between <paramref name="from"/> and <paramref name="to"/>
    /// (inclusive), ordered by date and then by time slot.
    /// </summary>
    public static Task<ApiResult<List<AttendanceMarkRow>>?> Marks(string childId, DateOnly from, DateOnly to) => Api.GetAsync<List<AttendanceMarkRow>>(
        "attendance?select=id,date,status,time_slot,notes,arrived_at,departed_at"
        + $"&child_id=eq.{Esc(childId)}&date=gte.{AttendanceClock.Iso(from)}&date=lte.{AttendanceClock.Iso(to)}"
        + "&order=date.asc,time_slot.asc");

    /// <summary>
    /// The home and setting window bands, read from the single <c>attendance_windows</c> row in
    /// <c>system_settings</c>. A failed read, or a missing row, falls back to the defaults.
    /// </summary>
    public static async Task<AttendanceWindows> Windows()
    {
        // A failed read is not an error here. The section still draws, using the default bands.
        var result = await Api.GetAsync<List<AttendanceSettingRow>>(
            "system_settings?select=key,value&key=eq.attendance_windows");
        // Only the first row is read. An Ok result with an empty list falls back to the defaults,
        // the same as an error does.
        return result is ApiResult<List<AttendanceSettingRow>>.Ok { Value: { Count: > 0 } rows }
            ? AttendanceWindows.Parse(rows[0].Value)
            : AttendanceWindows.Default;
    }

    /// <summary>
    /// Saves what staff changed on one day: a status, a note, or both. Every slot goes in one
    /// request, as an upsert on the unique key <c>(child_id, date, time_slot)</c>, so a second save
    /// cannot duplicate a slot. Returns a message the user can read, or null when the write succeeded.
    /// </summary>
    public static async Task<string?> SetDay(string childId, DateOnly date, IReadOnlyList<string> slots, string? status, string? note)
    {
        var day = AttendanceClock.Iso(date);
        var staffId = Core.Svc.Auth.UserId; // records which member of staff saved the day
        // A note that is empty or only whitespace is sent as null, not as an empty string.
        var trimmed = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        // With no slots given, one "am" row is saved. Distinct keeps one request from carrying two
        // rows with the same (child_id, date, time_slot), which Postgres refuses in a single ON
        // CONFLICT upsert.
        var rows = (slots.Count > 0 ? slots : ["am"]).Distinct().Select(slot =>
            new AttendanceUpsertRow
            {
                ChildId = childId, StaffId = staffId, Date = day, Status = status,
                TimeSlot = slot, Notes = trimmed,
            }).ToList();

        switch (await Api.WriteAsync<List<AttendanceMarkRow>>(HttpMethod.Post,
            "attendance?on_conflict=child_id,date,time_slot", rows,
            // `merge-duplicates` updates the existing row on a (child_id, date, time_slot) conflict.
            prefer: "resolution=merge-duplicates,return=representation"))
        {
            case ApiResult<List<AttendanceMarkRow>>.Ok { Value: { Count: > 0 } }:
                return null; // it wrote
            // An Ok result with a null or empty list means the server wrote nothing.
            case ApiResult<List<AttendanceMarkRow>>.Ok:
                // No transport error, but RLS refused every row: nothing came back.
                return Loc.T("child-sec-attendance.error.not_allowed");
            case ApiResult<List<AttendanceMarkRow>>.Error e:
                return Friendly(e);
            // Anything that is neither Ok nor Error, such as a null result, gets the generic
            // message.
            default:
                return Loc.T("common.load_failed");
        }
    }

    /// <summary>Deletes every slot on a day. When <paramref name="expectRows"/> is true and no rows
    /// come back, the user is told that RLS refused the delete, instead of the day being reported
    /// as cleared.</summary>
    public static async Task<string?> ClearDay(string childId, DateOnly date, bool expectRows)
    {
        // The filter is only child and date, so every time slot on that day is deleted in one
        // request.
        switch (await Api.WriteAsync<List<AttendanceMarkRow>>(HttpMethod.Delete,
            $"attendance?child_id=eq.{Esc(childId)}&date=eq.{AttendanceClock.Iso(date)}", null,
            prefer: "return=representation"))
        {
            // When no rows were expected, an empty result is a plain success: there was nothing to
            // clear.
            case ApiResult<List<AttendanceMarkRow>>.Ok { Value: null or { Count: 0 } } when expectRows:
                return Loc.T("child-sec-attendance.error.not_allowed");
            case ApiResult<List<AttendanceMarkRow>>.Ok:
                return null;
            case ApiResult<List<AttendanceMarkRow>>.Error e:
                return Friendly(e);
            default:
                return Loc.T("common.load_failed");
        }
    }

    /// <summary>
    /// Turns a save or clear failure into a message the user can act on. An offline error keeps its
    /// own message. A 401, a 403 or a row-level-security refusal becomes "not allowed". A constraint
    /// or column error becomes "save failed". Any other error keeps the server's text.
    /// </summary>
    private static string Friendly(ApiResult<List<AttendanceMarkRow>>.Error e)
    {
        // Offline is checked first, so the connection message is not replaced by a permission or
        // save message.
        if (e.Offline) return e.Message;
        // This check must stay before the constraint words. An RLS refusal message can itself
        // contain "violates", and would otherwise be reported as "save failed".
        if (e.Status is 401 or 403 || e.Message.Contains("row-level security", StringComparison.OrdinalIgnoreCase))
            return Loc.T("child-sec-attendance.error.not_allowed");
        if (e.Message.Contains("violates", StringComparison.OrdinalIgnoreCase)
            || e.Message.Contains("constraint", StringComparison.OrdinalIgnoreCase)
            || e.Message.Contains("column", StringComparison.OrdinalIgnoreCase))
            return Loc.T("child-sec-attendance.error.save_failed");
        return e.Message;
    }

    /// <summary>
    /// Escapes the child id, so characters such as &amp; or = cannot break into other query
    /// parameters.
    /// </summary>
    private static string Esc(string s) => Uri.EscapeDataString(s);
}
