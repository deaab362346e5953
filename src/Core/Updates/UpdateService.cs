using System;
using System.Threading.Tasks;
using ZalvoVo.Desktop.Core.Localization;
using Velopack;
using Velopack.Sources;

namespace ZalvoVo.Desktop.Core.Updates;

/// <summary>
/// Velopack auto-updates from GitHub Releases. Checks 45 seconds after launch and every six hours,
/// downloading in the background. No-ops when the app was not installed through Velopack.
/// </summary>
public sealed class UpdateService
{
    public const string ReleasesRepo = "https://github.com/Elvarix/elvarix-hub-windows";

    /// <summary>True when the app was launched right after an update was applied.</summary>
    private static bool _justUpdated;

    private UpdateManager? _mgr;
    private UpdateInfo? _pending;

    public bool IsInstalled => Manager?.IsInstalled ?? false;

    /// <summary>Record that the app was launched right after an update was applied.</summary>
    public static void MarkJustUpdated() => _justUpdated = true;
    public static bool WasJustUpdated => _justUpdated;

    /// <summary>
    /// The fallback order is the installed version, then the assembly version to three parts (e.g.
    /// 1.4.2), then "dev".
    /// </summary>
    public string CurrentVersion =>
        Manager?.CurrentVersion?.ToString()
        ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3)
        ?? "dev";

    public string PendingVersion => _pending?.TargetFullRelease.Version.ToString();

    public bool UpdateReady { get; private set; }

    private UpdateManager Manager
    {
        get
        {
            // A created manager is reused. If construction failed, _mgr stays null and the next
            // access tries again.
            if (_mgr is not null) return _mgr;
            try
            {
                // The channel is read only when the manager is first built, so a later channel
                // change does not affect a cached manager.
                var beta = string.Equals(Svc.Settings?.UpdateChannel, "beta", StringComparison.OrdinalIgnoreCase);
                _mgr = new UpdateManager(new GithubSource(ReleasesRepo, accessToken: null, prerelease: beta));
            }
            catch (Exception ex) { Log.Warn($"update manager unavailable: {ex.Message}"); }
            return _mgr;
        }
    }

    /// <summary>Check and pre-download; returns true when an update is staged.</summary>
    public async Task<bool> CheckAndDownloadAsync()
    {
        var mgr = Manager;
        // An app not installed by Velopack returns false without any network call.
        if (mgr is null || !mgr.IsInstalled) return false;
        try
        {
            _pending = await mgr.CheckForUpdatesAsync();
            // A null result means no newer release is available on the chosen channel.
            if (_pending is null) return false;
            await mgr.DownloadUpdatesAsync(_pending);
            // UpdateReady becomes true only after the download has finished.
            UpdateReady = true;
            Log.Info($"update {PendingVersion} downloaded");
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"update check failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>Manual "Check for updates" action: returns a user-facing status.</summary>
    public async Task<string> CheckAndDescribeAsync()
    {
        if (!IsInstalled) return Loc.T("core.update.not_installed");
        // An update that is already staged is reported without checking again.
        if (UpdateReady && PendingVersion is { } v) return Loc.T("core.update.ready", v);
        // mgr is non-null here, because IsInstalled was true only if Manager exists.
        var mgr = Manager;
        try
        {
            _pending = await mgr.CheckForUpdatesAsync();
            if (_pending is null) return Loc.T("core.update.up_to_date", CurrentVersion);
            await mgr.DownloadUpdatesAsync(_pending);
            UpdateReady = true;
            return Loc.T("core.update.ready", PendingVersion ?? "");
        }
        catch (Exception ex)
        {
            Log.Warn($"update check failed: {ex.Message}");
            return Loc.T("core.update.failed");
        }
    }

    /// <summary>Start the periodic background check while automatic update checks are enabled.</summary>
    public void StartBackgroundChecks()
    {
        // Only an explicit false stops the checks. When settings are missing, checks still start.
        if (!IsInstalled || Svc.Settings?.AutoCheckUpdates == false) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(45));
            // The setting is re-read each round, so turning it off ends the loop before the next
            // check.
            while (Svc.Settings?.AutoCheckUpdates ?? true)
            {
                // Once an update is staged, later rounds skip checking but keep waiting.
                if (!UpdateReady) await CheckAndDownloadAsync();
                await Task.Delay(TimeSpan.FromHours(6));
            }
        });
    }

    /// <summary>Apply the staged update and restart the app.</summary>
    public void ApplyAndRestart()
    {
        var mgr = Manager;
        // This does nothing until a check has found an update and set _pending.
        if (mgr is not null && _pending is not null)
            mgr.ApplyUpdatesAndRestart(_pending);
    }
}
