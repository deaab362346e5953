using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

/// <summary>
/// Personalise / Files — where imported and exported files go. The
/// location is a single setting, read through
/// `Settings.EffectiveDownloadsFolder`.
/// Saved straight to `Settings.DownloadsFolder` when leaving the step
/// (a null value means the default).
/// </summary>
[SetupStep("personalise.files", Phase = SetupPhase.Personalise, Order = 3)]
public sealed partial class FilesStepViewModel : PersonaliseStepBase
{
    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    public override string TitleKey => "setup-personalise.files.rail";

    // The chosen folder, seeded at construction from
    // EffectiveDownloadsFolder.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDefault), nameof(SyncWarning), nameof(HasSyncWarning))]
    private string _folder = "";

    // The folder a null `Settings.DownloadsFolder` stands for.
    [ObservableProperty]
    private string _defaultFolder = AppPaths.DefaultDownloadsDir;

    public FilesStepViewModel()
    {
        // Seeded from the effective value so a null setting shows the default path rather than an
        // empty box.
        Folder = Svc.Settings.EffectiveDownloadsFolder;
    }

    // Whether the chosen folder is the default. Compared as full paths
    // rather than as plain strings, so a trailing separator or a
    // different spelling of the same folder still counts.
    public bool IsDefault => FolderTools.SamePath(Folder, DefaultFolder);

    public string DefaultNote => Loc.T("setup-personalise.files.folder.default_note", DefaultFolder);

    /// <summary>
    /// A folder inside a file-sync tree has every exported file uploaded
    /// (including ones containing personal information). Named so the
    /// user can reason about the trade-off rather than avoid the folder
    /// blindly. A warning, not an error — the folder still works wherever
    /// it lives. Null when the path isn't under a known sync root.
    /// </summary>
    public string? SyncWarning
    {
        get
        {
            var provider = FolderTools.SyncProvider(Folder);
            return provider is null ? null : Loc.T("setup-personalise.files.sync_warning", provider);
        }
    }

    /// <summary>The view shows the warning only when there is one, rather
    /// than binding to a nullable string and coercing it there.</summary>
    public bool HasSyncWarning => SyncWarning is not null;

    /// <summary>
    /// Any new folder, picked or typed, clears the error so a stale message never sits under a
    /// different choice.
    /// </summary>
    partial void OnFolderChanged(string value) => ErrorMessage = null;

    /// <summary>
    /// DefaultNote and IsDefault both read DefaultFolder, so they are raised here; Folder's own
    /// dependents are raised by its attribute.
    /// </summary>
    partial void OnDefaultFolderChanged(string value)
    {
        OnPropertyChanged(nameof(DefaultNote));
        OnPropertyChanged(nameof(IsDefault));
    }

    [RelayCommand]
    private async Task ChooseFolder()
    {
        if (DesignMode) return;
        try
        {
            // Start where the current folder points rather than at the
            // user's pictures/music/stuff.
            var picked = await FolderTools.PickFolderAsync(Loc.T("setup-personalise.files.folder.picker_title"), Folder);
            // A cancelled picker, or a pick with no local path, comes back null; the current
            // folder is kept.
            if (!string.IsNullOrWhiteSpace(picked)) Folder = picked;
        }
        catch (Exception ex)
        {
            // The OS folder picker lives in the shell (DBus/XDG portal on
            // Linux). Say why rather than leaving a dead end.
            Log.Warn("folder picker failed: " + ex.Message);
            ErrorMessage = Loc.T("setup-personalise.files.error.picker_unavailable");
        }
    }

    [RelayCommand]
    private void UseDefault() => Folder = DefaultFolder;

    [RelayCommand]
    private void OpenFolder()
    {
        if (DesignMode) return;
        try
        {
            // Creates the folder when it is missing so there is something to reveal; an existing
            // folder is left as it is. A failure reuses the not-writable message.
            Directory.CreateDirectory(Folder);
        }
        catch (Exception)
        {
            ErrorMessage = Loc.T("setup-personalise.files.error.not_writable");
            return;
        }
        Browser.Reveal(Folder);
    }

    public override async Task<bool> OnLeavingAsync()
    {
        if (DesignMode) return true;
        // Reset in the finally block so the busy state clears even if saving throws.
        IsBusy = true;
        try
        {
            // Copied into a local before Task.Run so the background probe checks the folder as it
            // stood when leaving began, not a later edit.
            var folder = Folder;
            // The write probe touches the disk; off the UI thread so a
            // network share can't freeze the wizard.
            var ok = await Task.Run(() => FolderTools.CanWrite(folder));
            // Returning false reports the step as not ready to leave, with the error shown;
            // nothing is saved.
            if (!ok)
            {
                ErrorMessage = Loc.T("setup-personalise.files.error.not_writable");
                return false;
            }
            // The Folder property setter clears a prior error; save
            // directly so a value the user didn't change still persists.
            Svc.Settings.DownloadsFolder = IsDefault ? null : folder;
            SaveSettings();
            return true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Design-time specimen: the real default under a Windows profile, plus
    // an OneDrive-synced folder so the sync warning shows in Preview.
    public override void ApplyDesignData()
    {
        DefaultFolder = @"C:\Users\sam.rivera\Downloads\ZalvoVo";
        Folder = @"C:\Users\sam.rivera\OneDrive - Harbour Lane Preschool\Documents\Exports";
    }
}

internal static class FolderTools
{
    // Avalonia's folder picker: the XDG portal on Linux, the shell dialog
    // on Windows. Seeded at the folder currently chosen when it exists.
    public static async Task<string?> PickFolderAsync(string title, string? startPath)
    {
        var app = Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
        var top = app?.MainWindow;
        // No desktop lifetime or main window gives null, which the caller treats like a cancelled
        // pick.
        if (top is null) return null;

        IStorageFolder? start = null;
        // Only an existing folder is offered as the start; if it can't be resolved, the picker
        // still opens at the platform's own default.
        if (!string.IsNullOrWhiteSpace(startPath) && Directory.Exists(startPath))
        {
            try { start = await top.StorageProvider.TryGetFolderFromPathAsync(startPath); }
            catch (Exception ex) { Log.Warn("folder picker start location unavailable: " + ex.Message); }
        }

        var options = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = start,
        };
        var picked = await top.StorageProvider.OpenFolderPickerAsync(options);
        // AllowMultiple is false, so only the first entry matters; TryGetLocalPath yields null for
        // an item with no local path.
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    public static bool CanWrite(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            // A fresh GUID name ("N" format, no hyphens) keeps the probe from clashing with a real
            // file or another probe.
            var probe = Path.Combine(path, $".eltador-write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "ok");
            // The probe is removed straight away; a delete that throws also counts as not
            // writable.
            File.Delete(probe);
            return true;
        }
        catch (Exception ex)
        {
            // Permissions and read-only media fail the same way; the
            // exception type tells them apart in the log.
            Log.Warn("downloads folder not writable: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// The cloud sync provider behind <paramref name="path"/>, or null.
    /// OneDrive is the common one on Windows; the rest are matched on
    /// the path's folder names.
    /// </summary>
    public static string? SyncProvider(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Only trimmed, not expanded, so the segment checks below see the path as the user gave
        // it.
        var full = path.Trim();

        // OneDrive first, and by the environment variable as well as the
        // folder-name prefix: "OneDrive - <organisation>" is that, but
        // so can be a folder someone renamed outright.
        foreach (var variable in new[] { "OneDriveCommercial", "OneDriveConsumer", "OneDrive" })
        {
            var root = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(root) && IsUnder(full, root)) return "OneDrive";
        }

        // Splits on both separators whatever the OS, so "D:\Dropbox\Exports" and
        // "/home/u/Dropbox/x" both yield a "Dropbox" segment.
        foreach (var seg in full.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
        {
            var s = seg.Trim();
            // A prefix match, so "OneDrive - <organisation>" and similar folder names all count.
            if (s.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)) return "OneDrive";
            if (s.StartsWith("Dropbox", StringComparison.OrdinalIgnoreCase)) return "Dropbox";
            if (s.Equals("Google Drive", StringComparison.OrdinalIgnoreCase)
                || s.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase)
                || s.Equals("My Drive", StringComparison.OrdinalIgnoreCase)) return "Google Drive";
            if (s.StartsWith("iCloud", StringComparison.OrdinalIgnoreCase)) return "iCloud";
            if (s.StartsWith("pCloud", StringComparison.OrdinalIgnoreCase)) return "pCloud";
            // Only the client's own folder names, not any name starting
            // with Box.
            if (s.Equals("Box", StringComparison.OrdinalIgnoreCase)
                || s.Equals("Box Sync", StringComparison.OrdinalIgnoreCase)
                || s.Equals("Box Drive", StringComparison.OrdinalIgnoreCase)) return "Box";
            if (s.Equals("Nextcloud", StringComparison.OrdinalIgnoreCase)) return "Nextcloud";
            if (s.Equals("ownCloud", StringComparison.OrdinalIgnoreCase)) return "ownCloud";
            // Case-sensitive on purpose, so a segment such as "Megafiles" doesn't match.
            if (s.StartsWith("MEGA", StringComparison.Ordinal)) return "MEGA";
        }
        return null;
    }

    private static bool IsUnder(string path, string root)
    {
        try
        {
            // The separator appended below keeps a sibling such as "C:\OneDriveOld" from counting
            // as under "C:\OneDrive".
            var normalized = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return path.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || path.Equals(normalized, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Whether two paths name the same folder, ignoring the trailing
    /// separator a picker hands back, and case except on Linux.
    /// </summary>
    public static bool SamePath(string? a, string? b)
    {
        if (a is null || b is null) return false;
        try
        {
            static string Norm(string p) => Path.GetFullPath(p)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Linux file systems are usually case-sensitive; elsewhere "C:\Data" and "c:\data\"
            // are treated as the same folder.
            var comparison = OperatingSystem.IsLinux()
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;
            return string.Equals(Norm(a), Norm(b), comparison);
        }
        catch (Exception)
        {
            // Unparseable on either side means we can't call them equal.
            return false;
        }
    }
}
