/*
 * Builds a recap of the setup choices as labelled rows and, on request, writes them to a
 * plain-text file in the downloads folder. Snapshot gathers the values, either from live settings
 * through FromSettings or from fixed values in ApplyDesignData, and Build turns it into localized
 * rows in Rows. ComposeText reads those rows back, so the saved file always matches what the page
 * last built. SavedPath and SaveError are cleared on every entry and every save, so the page
 * reflects only the latest press. ShowInFolder depends on SavedPath, which only a successful
 * SaveCopy sets.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Core.Settings;
using Material.Icons;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

/// <summary>
/// Recap of the choices made during setup, with a local text copy that can
/// be kept. The copy is only written by an explicit press, to the downloads
/// folder, and never leaves the machine. The list doubles as the completion
/// screen.
/// </summary>
[SetupStep("personalise.summary", Order = 6, Phase = SetupPhase.Personalise)]
public sealed partial class SummaryStepViewModel : PersonaliseStepBase
{
    /// <summary>
    /// Set only after a successful write. Both SavedText and ShowInFolder depend on it.
    /// </summary>
    [ObservableProperty] private string? _savedPath;
    [ObservableProperty] private string? _saveError;
    /// <summary>
    /// True while SaveCopy runs. It is reset in the finally block, so a failed write also clears
    /// it.
    /// </summary>
    [ObservableProperty] private bool _isSaving;

    public override string TitleKey => "setup-personalise.summary.rail";

    /// <summary>The last step cannot be skipped.</summary>
    public override bool IsSkippable => false;

    /// <summary>
    /// Null until a save succeeds, so the view can hide the message. It is a computed property, so
    /// OnSavedPathChanged raises its change notification.
    /// </summary>
    public string? SavedText =>
        SavedPath is null ? null : Loc.T("setup-personalise.summary.saved", SavedPath);

    /// <summary>
    /// Build clears and refills this same instance rather than replacing it, so existing bindings
    /// see every change.
    /// </summary>
    public ObservableCollection<SummaryRow> Rows { get; } = [];

    public SummaryStepViewModel()
    {
        // Fills the rows at construction, so the page has content even before OnEnterAsync runs.
        Build(Snapshot.FromSettings());
    }

    partial void OnSavedPathChanged(string? value) => OnPropertyChanged(nameof(SavedText));

    public override Task OnEnterAsync()
    {
        // Rebuilt from the current settings each time the page is shown.
        if (!DesignMode) Build(Snapshot.FromSettings());
        // Coming back into the page must not read as already having saved.
        SavedPath = null;
        SaveError = null;
        return Task.CompletedTask;
    }

    /// <summary>Nothing new to write at the end.</summary>
    public override Task<bool> OnLeavingAsync() => Task.FromResult(true);

    /// <summary>
    /// Adds six rows in a fixed order: sidebar, notifications, appearance, files, privacy and
    /// startup. ComposeText writes them in this same order.
    /// </summary>
    private void Build(Snapshot s)
    {
        Rows.Clear();

        Rows.Add(new SummaryRow(
            MaterialIconKind.ViewDashboardOutline,
            Loc.T("setup-personalise.summary.row.sidebar"),
            Loc.T("setup-personalise.summary.sidebar.value",
                s.AreaCount == 1
                    ? Loc.T("setup-personalise.modules.count_one")
                    : Loc.T("setup-personalise.modules.count", s.AreaCount),
                s.StartTitle)));

        string notify;
        if (!s.DesktopNotifications)
        {
            notify = Loc.T("setup-personalise.summary.notify.off");
        }
        else
        {
            // Each topic's title key is built from its key, so "attendance" becomes
            // "setup-personalise.notify.topic.attendance.title". An empty list shows the no_topics
            // text instead of an empty join.
            var topics = s.Topics.Count == 0
                ? Loc.T("setup-personalise.summary.notify.no_topics")
                : string.Join(", ", s.Topics.Select(t => Loc.T("setup-personalise.notify.topic." + t + ".title")));
            notify = Loc.T("setup-personalise.summary.notify.on", topics,
                Loc.T(s.Sounds
                    ? "setup-personalise.summary.notify.sound_on"
                    : "setup-personalise.summary.notify.silent"));
        }
        Rows.Add(new SummaryRow(
            MaterialIconKind.BellOutline,
            Loc.T("setup-personalise.summary.row.notifications"),
            notify,
            Loc.T(s.HideNames
                ? "setup-personalise.summary.notify.names_hidden"
                : "setup-personalise.summary.notify.names_shown")));

        // Only exact matches on the Light or System constants get their own label. Any other
        // value, including unknown strings, is shown as dark.
        var theme = s.Theme switch
        {
            AppearanceStepViewModel.Light => Loc.T("setup-personalise.appearance.theme.light"),
            AppearanceStepViewModel.System => Loc.T("setup-personalise.appearance.theme.system"),
            _ => Loc.T("setup-personalise.appearance.theme.dark"),
        };
        Rows.Add(new SummaryRow(
            MaterialIconKind.Palette,
            Loc.T("setup-personalise.summary.row.appearance"),
            Loc.T("setup-personalise.summary.appearance.value",
                theme,
                Loc.T(s.Compact
                    ? "setup-personalise.summary.density.compact"
                    : "setup-personalise.summary.density.standard"))));

        // When no sync provider is found, the files row has no detail line.
        var provider = FolderTools.SyncProvider(s.Folder);
        Rows.Add(new SummaryRow(
            MaterialIconKind.FolderOutline,
            Loc.T("setup-personalise.summary.row.files"),
            s.Folder,
            provider is null
                ? null
                : Loc.T("setup-personalise.summary.files.synced", provider),
            true));

        // Three outcomes: acknowledged with a time, acknowledged without a stored time, or not
        // acknowledged.
        var privacy = s.PrivacyAcknowledged
            ? (s.PrivacyAt is { } at
                ? Loc.T("setup-personalise.summary.privacy.ack", FormatWhen(at))
                : Loc.T("setup-personalise.summary.privacy.ack_plain"))
            : Loc.T("setup-personalise.summary.privacy.not_ack");
        var lockNote = s.AutoLock
            ? Loc.T("setup-personalise.summary.privacy.lock",
                new LockChoice(s.LockMinutes).Label)
            : Loc.T("setup-personalise.summary.privacy.no_lock");
        Rows.Add(new SummaryRow(
            MaterialIconKind.ShieldLockOutline,
            Loc.T("setup-personalise.summary.row.privacy"),
            privacy,
            lockNote));

        // With launch at login off, the minimised setting is ignored.
        var start = Loc.T(!s.LaunchAtLogin
            ? "setup-personalise.summary.startup.off"
            : s.Minimised
                ? "setup-personalise.summary.startup.on_min"
                : "setup-personalise.summary.startup.on");
        var updates = Loc.T("setup-personalise.summary.updates.value",
            Loc.T(s.Channel == StartupStepViewModel.Beta
                ? "setup-personalise.startup.channel.beta"
                : "setup-personalise.startup.channel.stable"),
            Loc.T(s.AutoCheck
                ? "setup-personalise.summary.updates.auto"
                : "setup-personalise.summary.updates.manual"));
        Rows.Add(new SummaryRow(
            MaterialIconKind.RocketLaunchOutline,
            Loc.T("setup-personalise.summary.row.startup"),
            start,
            Loc.T("setup-personalise.summary.updates.detail", updates)));
    }

    [RelayCommand]
    private async Task SaveCopy()
    {
        // In design mode nothing is written to disk.
        if (DesignMode) return;
        SaveError = null;
        // Cleared before trying, so a failed retry does not keep showing an earlier path.
        SavedPath = null;
        IsSaving = true;
        try
        {
            // Written to the effective downloads folder; no picker is shown.
            var folder = Svc.Settings.EffectiveDownloadsFolder;
            // Uses the local date, while the saved time inside the file comes from UtcNow.
            var date = DateTime.Now.ToString("yyyy-MM-dd");
            // The machine name is sanitised for the file name only. The file body shows it
            // unchanged.
            var name = Loc.T("setup-personalise.summary.file.name", SafeFileName(Environment.MachineName), date);
            var path = Path.Combine(folder, name + ".txt");
            var text = ComposeText();
            // The disk work runs off the UI thread. CreateDirectory does nothing if the folder
            // already exists.
            await Task.Run(() =>
            {
                Directory.CreateDirectory(folder);
                // UTF8Encoding(false) writes no byte-order mark. A second save with the same
                // machine and date produces the same path and replaces the earlier file.
                File.WriteAllText(path, text, new UTF8Encoding(false));
            });
            SavedPath = path;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message or the path.
            Log.Warn("settings copy not saved: " + ex.GetType().Name);
            SaveError = Loc.T("setup-personalise.summary.save_failed");
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void ShowInFolder()
    {
        // Does nothing until a save has succeeded.
        if (SavedPath is { } path && !DesignMode) Browser.Reveal(path);
    }

    /// <summary>
    /// Reads the current Rows, so it reflects the most recent Build.
    /// </summary>
    private string ComposeText()
    {
        var sb = new StringBuilder();
        sb.AppendLine(Loc.T("setup-personalise.summary.file.heading"));
        sb.AppendLine(Loc.T("setup-personalise.summary.file.computer", Environment.MachineName));
        sb.AppendLine(Loc.T("setup-personalise.summary.file.saved", FormatWhen(DateTimeOffset.UtcNow)));
        sb.AppendLine();
        foreach (var row in Rows)
        {
            sb.AppendLine($"{row.Label}: {row.Value}");
            // A detail line is written only when it is non-null and non-empty, indented by four
            // spaces under its row.
            if (row.Detail is { Length: > 0 } detail) sb.AppendLine($"    {detail}");
        }
        sb.AppendLine();
        sb.AppendLine(Loc.T("setup-personalise.summary.file.footer"));
        return sb.ToString();
    }

    /// <summary>
    /// Replaces each invalid file-name character with '-', one for one, so the length is unchanged.
    /// </summary>
    private static string SafeFileName(string s)
        => new(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());

    /// <summary>
    /// Feeds fixed values through the same Build path and sets SavedPath, so the designer shows the
    /// saved-state message.
    /// </summary>
    public override void ApplyDesignData()
    {
        Build(new Snapshot(
            AreaCount: 15,
            StartTitle: "Home",
            DesktopNotifications: true,
            Sounds: true,
            HideNames: true,
            Topics: ["attendance", "consent", "support"],
            Theme: Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Light ? "Light" : "Dark",
            Compact: false,
            Folder: @"C:\Users\jordan.reed\Downloads\ZalvoVo",
            PrivacyAcknowledged: true,
            PrivacyAt: new DateTimeOffset(2026, 9, 30, 8, 12, 0, TimeSpan.Zero),
            AutoLock: true,
            LockMinutes: 10,
            LaunchAtLogin: true,
            Minimised: false,
            Channel: "stable",
            AutoCheck: true));
        SavedPath = @"C:\Users\jordan.reed\Downloads\ZalvoVo\ZalvoVo settings - STAFFROOM-PC - 2026-09-30.txt";
    }

    /// <summary>
    /// Separates Build from the settings service, so design data and live settings share one code
    /// path.
    /// </summary>
    private sealed record Snapshot(
        int AreaCount,
        string StartTitle,
        bool DesktopNotifications,
        bool Sounds,
        bool HideNames,
        IReadOnlyList<string> Topics,
        string Theme,
        bool Compact,
        string Folder,
        bool PrivacyAcknowledged,
        DateTimeOffset? PrivacyAt,
        bool AutoLock,
        int LockMinutes,
        bool LaunchAtLogin,
        bool Minimised,
        string Channel,
        bool AutoCheck)
    {
        public static Snapshot FromSettings()
        {
            var s = Svc.Settings;
            // Without an auth service there are no visible areas, which gives a count of 0 and a
            // start title of "none".
            var visible = Svc.Auth is null
                ? []
                : FeatureCatalog.VisibleTo(Svc.Auth).ToList();
            // Start page: the visible area whose key matches LastPage case-insensitively, else the
            // first visible area, else none.
            var start = visible.FirstOrDefault(f =>
                    string.Equals(f.Meta.Key, s.LastPage, StringComparison.OrdinalIgnoreCase))
                ?? visible.FirstOrDefault();

            return new Snapshot(
                AreaCount: visible.Count,
                StartTitle: start is null ? Loc.T("common.none") : Loc.T(start.Meta.TitleKey),
                DesktopNotifications: s.DesktopNotifications,
                Sounds: s.NotificationSounds,
                HideNames: s.HideChildNamesInNotifications,
                Topics: NotificationsStepViewModel.TopicKeys
                    .Where(k => !s.NotificationTopics.TryGetValue(k, out var on) || on)
                    .ToList(),
                Theme: s.Theme,
                Compact: s.CompactDensity,
                Folder: s.EffectiveDownloadsFolder,
                PrivacyAcknowledged: s.PrivacyAcknowledged,
                PrivacyAt: s.PrivacyAcknowledgedAt,
                AutoLock: s.AutoLockEnabled,
                LockMinutes: s.AutoLockMinutes,
                LaunchAtLogin: s.LaunchAtLogin,
                Minimised: s.MinimiseToTray,
                Channel: string.Equals(s.UpdateChannel, StartupStepViewModel.Beta, StringComparison.OrdinalIgnoreCase)
                    ? StartupStepViewModel.Beta
                    : StartupStepViewModel.Stable,
                AutoCheck: s.AutoCheckUpdates);
        }
    }
}
