using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

/// <summary>
/// Every CARE request, in ONE place: guardian check, today's morning note, consents and food &amp; drink.
/// </summary>
internal static class CareApi
{
    /// <summary>PostgREST upsert preference: merge on the conflict key and return the written rows.</summary>
    private const string Upsert = "resolution=merge-duplicates,return=representation";

    /// <summary>Escaped at every interpolation: PostgREST reads the query string itself.</summary>
    private static string Esc(string s) => Uri.EscapeDataString(s);

    // ----- is THIS VIEWER one of the child's guardians? — the gate on EDITING the Care SETTINGS -----

    /// <summary>Cached per (viewer, child): a settings save must not answer with a second round-trip every time.</summary>
    private static readonly ConcurrentDictionary<string, GuardianEntry> Guardians = new();

    /// <summary>
    /// Caching the Task itself lets callers within the minute share one in-flight request.
    /// </summary>
    private sealed record GuardianEntry(Task<bool?> Task, DateTime At);

    /// <summary>Does the viewer have a row in <c>child_guardians</c> under that child — the gate on editing the Care
    /// SETTINGS? Null on a failed read: "don't know" must land on its own state, never read as a verdict.</summary>
    public static Task<bool?> IsGuardianAsync(string childId)
    {
        string me = ZalvoVo.Desktop.Core.Svc.Auth.UserId;
        // No signed-in user or no child answers false at once; that is a verdict, not the null of
        // a failed read.
        if (string.IsNullOrEmpty(me) || string.IsNullOrEmpty(childId)) return Task.FromResult<bool?>(false);
        // Keyed per viewer as well as per child, e.g. "u1:c9", so another sign-in never reuses
        // this answer.
        string key = me + ":" + childId;
        // A cached answer is reused for a minute while it is pending or known; a failed or unknown answer is fetched again.
        if (Guardians.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.At < TimeSpan.FromMinutes(1)
            && (!cached.Task.IsCompleted || (cached.Task.IsCompletedSuccessfully && cached.Task.Result != null)))
            return cached.Task;
        var task = FetchGuardianAsync(childId, me);
        // The entry is stored before the fetch completes, so callers arriving meanwhile get the
        // same pending task.
        Guardians[key] = new GuardianEntry(task, DateTime.UtcNow);
        return task;
    }

    private static async Task<bool?> FetchGuardianAsync(string childId, string me)
    {
        var r = await ZalvoVo.Desktop.Core.Svc.Api.GetAsync<List<GuardianLinkRow>>(
            $"child_guardians?select=user_id&child_id=eq.{Esc(childId)}&user_id=eq.{Esc(me)}&limit=1");
        // Any result other than Ok becomes null; limit=1 means the count is 0 or 1.
        return r is ApiResult<List<GuardianLinkRow>>.Ok ok ? ok.Value.Count > 0 : null;
    }

    // ----- TODAY'S NOTE -----

    /// <summary>
    /// Today's morning note for the child, keyed on the setting's date; the Ok value is null when none was written.
    /// </summary>
    public static async Task<ApiResult<MorningNote>> TodaysNoteAsync(string childId)
    {
        // The day comes from setting time, so a note saved just after midnight in London files
        // under London's date, whatever the machine's clock says.
        string day = CareClock.Key(CareClock.SettingToday);
        var r = await ZalvoVo.Desktop.Core.Svc.Api.GetAsync<List<MorningNote>>(
            // NOTE is selected too — omit it and the box reloads EMPTY after a save on ANOTHER device.
            $"morning_notes?select={MorningNote.Columns}&child_id=eq.{Esc(childId)}&date=eq.{day}&limit=1");
        // Ok with no row gives Ok(null); a result that is neither Ok nor Error becomes a generic
        // error.
        return r switch
        {
            ApiResult<List<MorningNote>>.Ok ok => new ApiResult<MorningNote>.Ok(ok.Value.FirstOrDefault()),
            ApiResult<List<MorningNote>>.Error e => new ApiResult<MorningNote>.Error(e.Message, e.Status, e.Offline),
            _ => new ApiResult<MorningNote>.Error("Something went wrong. Please try again.", null, false),
        };
    }

    /// <summary>
    /// Save today's note as an upsert on (child, date). Unless <paramref name="replaceAll"/> is set, fields left null
    /// are not sent, so a blank field never overwrites what is stored.
    /// </summary>
    public static async Task<ApiResult<MorningNote>> SaveMorningNoteAsync(
        string childId, string sleep, string mood, bool? breakfast, string medicationAtHome, string note, bool replaceAll)
    {
        // With replaceAll, null values are sent as they are and clear the stored fields.
        var clientFields = new Dictionary<string, object?>
        {
            ["child_id"] = childId, ["date"] = CareClock.Key(CareClock.SettingToday),
            ["sleep"] = sleep, ["mood"] = mood, ["breakfast"] = breakfast,
            ["medication_at_home"] = medicationAtHome, ["note"] = note,
            ["written_by"] = ZalvoVo.Desktop.Core.Svc.Auth.UserId,
        };
        // Keys are copied to a list first, because removing from a dictionary while enumerating it
        // throws.
        if (!replaceAll)
            foreach (var k in clientFields.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList())
                clientFields.Remove(k);
        // on_conflict on child and date makes a second save on the same day update that day's row
        // instead of adding one.
        var r = await ZalvoVo.Desktop.Core.Svc.Api.WriteAsync<List<MorningNote>>(HttpMethod.Post,
            $"morning_notes?on_conflict=child_id,date&select={MorningNote.Columns}",
            new[] { clientFields }, Upsert);
        return r switch
        {
            ApiResult<List<MorningNote>>.Ok ok => new ApiResult<MorningNote>.Ok(ok.Value?.FirstOrDefault()),
            ApiResult<List<MorningNote>>.Error e => new ApiResult<MorningNote>.Error(e.Message, e.Status, e.Offline),
            _ => new ApiResult<MorningNote>.Error("Something went wrong. Please try again.", null, false),
        };
    }

    // ----- CONSENTS hang off the child -----

    /// <summary>The child's consent register: every recorded grant.</summary>
    public static Task<ApiResult<List<ChildConsentRow>>> ConsentsAsync(string childId) =>
        ZalvoVo.Desktop.Core.Svc.Api.GetAsync<List<ChildConsentRow>>(
            $"child_consents?select={ChildConsentRow.Columns}&child_id=eq." + Esc(childId));

    /// <summary>Writes the grant for one kind as an upsert on the composite <c>(child_id,kind)</c> key, and returns the
    /// stored row for that kind.</summary>
    public static async Task<ApiResult<ChildConsentRow>> SetConsentAsync(string childId, string kind, bool granted)
    {
        var body = new Dictionary<string, object?>
        {
            ["child_id"] = childId, ["kind"] = kind, ["granted"] = granted, ["granted_by"] = ZalvoVo.Desktop.Core.Svc.Auth.UserId,
        };
        var r = await ZalvoVo.Desktop.Core.Svc.Api.WriteAsync<List<ChildConsentRow>>(HttpMethod.Post,
            $"child_consents?on_conflict=child_id,kind&select={ChildConsentRow.Columns}",
            new[] { body }, Upsert);
        return r switch
        {
            ApiResult<List<ChildConsentRow>>.Ok ok =>
                new ApiResult<ChildConsentRow>.Ok(ok.Value?.FirstOrDefault(x => x.Kind == kind)),
            ApiResult<List<ChildConsentRow>>.Error e =>
                new ApiResult<ChildConsentRow>.Error(e.Message, e.Status, e.Offline),
            _ => new ApiResult<ChildConsentRow>.Error("Something went wrong. Please try again.", null, false),
        };
    }

    // ----- FOOD & DRINK -----

    /// <summary>
    /// Recent food &amp; drink observations, newest first: only rows that record food or drink.
    /// </summary>
    public static Task<ApiResult<List<FoodDrinkRow>>> FoodDrinkAsync(string childId, int limit = 60) =>
        ZalvoVo.Desktop.Core.Svc.Api.GetAsync<List<FoodDrinkRow>>(
            $"observations?select=date,food,drink&child_id=eq.{Esc(childId)}&or=(food.not.is.null,drink.not.is.null)" +
            $"&order=date.desc&limit={limit}");
}
