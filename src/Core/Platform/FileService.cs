using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace ZalvoVo.Desktop.Core.Platform;

/// <summary>
/// Save and open dialogs over the main window. The save dialog starts in the downloads folder;
/// where no dialog can be shown the file is written straight into that folder.
/// </summary>
public sealed class FileService
{
    private static TopLevel? Top =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>Writes <paramref name="bytes"/> where the user chooses; null when cancelled.</summary>
    public async Task<string?> SaveAsync(string suggestedName, byte[] bytes, string typeLabel, string pattern)
    {
        var folder = Svc.Settings?.EffectiveDownloadsFolder ?? AppPaths.DefaultDownloadsDir;
        string? path;
        if (Top?.StorageProvider is { CanSave: true } sp)
        {
            IStorageFolder? start = null;
            try { start = await sp.TryGetFolderFromPathAsync(Directory.CreateDirectory(folder).FullName); }
            catch (Exception ex) { Log.Warn("save start folder unavailable: " + ex.GetType().Name); }
            var file = await sp.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = suggestedName,
                SuggestedStartLocation = start,
                DefaultExtension = Path.GetExtension(pattern).TrimStart('.'),
                FileTypeChoices = new[] { new FilePickerFileType(typeLabel) { Patterns = new[] { pattern } } },
                ShowOverwritePrompt = true,
            });
            path = file?.TryGetLocalPath();
            if (path is null) return null;
        }
        else
        {
            path = Path.Combine(Directory.CreateDirectory(folder).FullName, suggestedName);
        }
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    /// <summary>Lets the user pick one image file; null when cancelled.</summary>
    public async Task<(string Name, byte[] Bytes, string Path)?> PickImageAsync()
    {
        if (Top?.StorageProvider is not { CanOpen: true } sp) return null;
        var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new[] { FilePickerFileTypes.ImageAll, new FilePickerFileType("SVG") { Patterns = new[] { "*.svg" } } },
        });
        if (files.FirstOrDefault() is not { } f) return null;
        await using var s = await f.OpenReadAsync();
        using var ms = new MemoryStream();
        await s.CopyToAsync(ms);
        return (f.Name, ms.ToArray(), f.TryGetLocalPath() ?? f.Name);
    }
}
