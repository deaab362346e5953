/*
 * Reads the announcement setting from the backend and shows it at most once per device. CheckAsync
 * returns nothing unless the setting is active and has an id, title and message whose id is not
 * already remembered in SystemGatesState; ShowIfNewAsync records and saves that id before awaiting
 * the alert, so a later launch skips it.
 */
using System.Text.Json;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.SystemGates;

/// <summary>system_announcement: shown once per device, then remembered.</summary>
public sealed record SystemAnnouncementInfo(string Id, string Title, string Message);

public static class SystemAnnouncements
{
    /// <summary>
    /// Re-entry flag: a call to ShowIfNewAsync made while another is running returns without
    /// checking.
    /// </summary>
    private static bool _checking;

    /// <summary>The active announcement if it hasn't been seen on this device, else null.</summary>
    public static async Task<SystemAnnouncementInfo?> CheckAsync(CancellationToken ct = default)
    {
        // ValueOrDefault is null when the read fails, which ends in no announcement.
        var flags = (await SystemSettingsApi.ReadAsync(new[] { SystemSettingsApi.Announcement }, ct))
            .ValueOrDefault;
        if (flags is null || !flags.TryGetValue(SystemSettingsApi.Announcement, out var a)) return null;
        if (!SystemSettingsApi.Bool(a, "active")) return null;
        var id = SystemSettingsApi.Str(a, "id");
        var title = SystemSettingsApi.Str(a, "title");
        var message = SystemSettingsApi.Str(a, "message");
        // If any field is missing, nothing is shown rather than a partial modal.
        if (id is null || title is null || message is null) return null;
        return SystemGatesState.Instance.SeenAnnouncementIds.Contains(id) ? null : new SystemAnnouncementInfo(id, title, message);
    }

    /// <summary>On startup: show a new announcement as a plain modal, remember it.</summary>
    public static async Task ShowIfNewAsync()
    {
        if (_checking || PageViewModel.DesignMode) return;
        _checking = true;
        try
        {
            var pending = await CheckAsync();
            if (pending is null || Svc.Dialogs is null) return;
            var state = SystemGatesState.Instance;
            state.SeenAnnouncementIds.Add(pending.Id);
            state.Save();                         // handled before it's shown
            await Svc.Dialogs.AlertAsync(pending.Title, pending.Message);
        }
        catch (Exception ex) { Log.Warn("announcement check failed: " + ex.Message); }
        finally { _checking = false; }
    }
}
