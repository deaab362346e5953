using System.Text.Json;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.SystemGates;

/// <summary>
/// Per-device memory for the two client-level behaviours that mustn't repeat or thrash:
/// which announcements were already shown, and which update prompt was dismissed.
/// Deliberately NOT the refresh-token file in the same folder — that one is a secret.
/// </summary>
public sealed class SystemGatesState
{
    /// <summary>
    /// One lock guards both the lazy load and Save, so a save cannot interleave with the first
    /// load.
    /// </summary>
    private static readonly object Gate = new();
    private static SystemGatesState? _instance;

    public List<string> SeenAnnouncementIds { get; set; } = new();

    /// <summary>The version the user chose "Later" on; only a newer one prompts again.</summary>
    public string? DismissedUpdateVersion { get; set; }

    private static string FilePath => Path.Combine(AppPaths.ConfigDir, "system-gates.json");

    public static SystemGatesState Instance
    {
        get
        {
            lock (Gate)
            {
                if (_instance is not null) return _instance;
                try
                {
                    // Design mode never touches disk. Unreadable or corrupt JSON is logged, and
                    // the state starts empty.
                    if (!PageViewModel.DesignMode && File.Exists(FilePath))
                        _instance = JsonSerializer.Deserialize<SystemGatesState>(File.ReadAllText(FilePath));
                }
                catch (Exception ex) { Log.Warn("system-gates state unreadable, starting fresh: " + ex.Message); }
                // Covers a missing file and a file whose JSON deserializes to null.
                return _instance ??= new SystemGatesState();
            }
        }
    }

    /// <summary>Atomic write; a failure only ever means a popup can re-appear.</summary>
    public void Save()
    {
        if (PageViewModel.DesignMode) return;
        lock (Gate)
        {
            try
            {
                // Keeps only the 50 most recent ids. Adding a 51st drops the oldest.
                if (SeenAnnouncementIds.Count > 50) SeenAnnouncementIds = SeenAnnouncementIds.TakeLast(50).ToList();
                // Writing to a temp file and moving it over the target means an interrupted write
                // leaves the previous file intact.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this));
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception ex) { Log.Warn("system-gates state not saved: " + ex.Message); }
        }
    }
}
