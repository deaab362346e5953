using Avalonia.Platform;

namespace ZalvoVo.Desktop.Core.Notifications;

/// <summary>The app icon as a file the notification backends can point at.</summary>
public static class NotificationIcon
{
    /// <summary>Writes the icon (a PNG inside an .ico container) next to the cache once; null on failure.</summary>
    public static string? EnsureIcoFile()
    {
        try
        {
            var path = Path.Combine(Platform.AppPaths.CacheDir, "app.ico");
            if (File.Exists(path)) return path;
            using var s = AssetLoader.Open(new Uri("avares://ZalvoVo/Assets/Icons/app-64.png"));
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            var png = ms.ToArray();
            using var f = File.Create(path);
            using var w = new BinaryWriter(f);
            w.Write((short)0); w.Write((short)1); w.Write((short)1);          // header: icon, one image
            w.Write((byte)64); w.Write((byte)64); w.Write((byte)0); w.Write((byte)0);
            w.Write((short)1); w.Write((short)32); w.Write(png.Length); w.Write(6 + 16);
            w.Write(png);
            return path;
        }
        catch (Exception ex)
        {
            Log.Warn("notification icon unavailable: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>The app icon as a PNG file (for Linux notification servers).</summary>
    public static string? EnsurePngFile()
    {
        try
        {
            var path = Path.Combine(Platform.AppPaths.CacheDir, "app-64.png");
            if (!File.Exists(path))
            {
                using var s = AssetLoader.Open(new Uri("avares://ZalvoVo/Assets/Icons/app-64.png"));
                using var f = File.Create(path);
                s.CopyTo(f);
            }
            return path;
        }
        catch (Exception) { return null; }
    }
}
