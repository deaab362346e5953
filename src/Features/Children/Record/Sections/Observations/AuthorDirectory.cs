namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

/// <summary>
/// Authorship lookup: maps a note's <c>staff_id</c> to a display name, resolved from
/// <c>people.list</c>.
///
/// Best-effort: if the lookup fails the timeline still renders — each card falls back to the
/// generic "Staff".
/// </summary>
internal static class AuthorDirectory
{
    private static Task<Dictionary<string, string>>? _names;
    private static string? _forUser;

    public static Task<Dictionary<string, string>> GetAsync()
    {
        // Sample names, a new dictionary on each call.
        if (PageViewModel.DesignMode) return Task.FromResult(ObservationsDesign.Authors);

        // Gated on `canManagePeople`: without it `people.list` is not available to the caller.
        if (!Svc.Auth.Can("canManagePeople"))
        {
            // With an empty map, every author other than the caller reads as "Staff".
            return Task.FromResult(new Dictionary<string, string>());
        }

        // Re-fetch when the user changed or the previous answer was empty; otherwise a first empty
        // response would suppress staff names for the rest of the session.
        if (_names != null && _forUser == Svc.Auth.UserId && (_names.IsCompleted == false || _names.Result is not { Count: 0 }))
        {
            return _names;
        }

        _forUser = Svc.Auth.UserId;
        return _names = FetchAsync();
    }

    private static async Task<Dictionary<string, string>> FetchAsync()
    {
        try
        {
            var r = await Svc.People.CallAsync<PeopleList>("people.list", null);
            if (r is ApiResult<PeopleList>.Ok ok)
            {
                // People without a user id are skipped. When ids repeat, the first name wins.
                return ok.Value!.People
                    .Where(p => !string.IsNullOrEmpty(p.UserId))
                    .GroupBy(p => p.UserId!)
                    .ToDictionary(g => g.Key, g => g.First().Name);
            }

            Log.Warn("child-sec-observations: author names unavailable (" + r.ErrorMessage + ")");
        }
        catch (Exception ex)
        {
            Log.Warn("child-sec-observations: author lookup failed: " + ex.Message);
        }
        return new Dictionary<string, string>();
    }

    /// <summary>
    /// Caller-relative on purpose: an educator's own notes read as theirs. Compared
    /// case-insensitively so a difference in the casing of ids does not miss a match.
    /// </summary>
    public static string NameFor(string? staffId, IReadOnlyDictionary<string, string> names)
    {
        // A blank id is checked before the caller's own id, so it never reads as "you".
        if (string.IsNullOrWhiteSpace(staffId)) return Loc.T("child-sec-observations.author.unknown");
        // The caller always reads as "you", even when absent from the names map.
        if (string.Equals(staffId, Svc.Auth.UserId, StringComparison.OrdinalIgnoreCase)) return Loc.T("child-sec-observations.author.you");
        if (!names.TryGetValue(staffId, out var name) || string.IsNullOrWhiteSpace(name))
        {
            // Generic "Staff" when the author cannot be resolved.
            return Loc.T("child-sec-observations.author.staff");
        }

        return name;
    }

    private sealed class PeopleList
    {
        [JsonPropertyName("people")]
        public List<HubPerson> People { get; set; } = new();
    }
}
