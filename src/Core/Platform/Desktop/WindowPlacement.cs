/*
 * Keeps window geometry across launches. Size is stored in Settings.WindowWidth/WindowHeight,
 * while position and the maximised flag go to a JSON sidecar in the config directory. Restore
 * clamps both onto a display that is still attached. Track keeps the last Normal-state position
 * and size in static fields, so Save stores the restored geometry even while the window is
 * maximised. Restore seeds the same fields in case no move or resize happens before saving.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace ZalvoVo.Desktop.Core.Platform.Desktop;

/// <summary>
/// Window size, position and maximised state across launches.
/// </summary>
public static class WindowPlacement
{
    /// <summary>
    /// These are null until Restore or Track fills them; Save then falls back to the window's
    /// current values.
    /// </summary>
    private static PixelPoint? _normalPos;
    private static Size? _normalSize;

    private static string SidecarPath => Path.Combine(AppPaths.ConfigDir, "window-placement.json");

    public static void Restore(Window window)
    {
        try
        {
            // Saved size, never below the window's minimum.
            var settings = Svc.Settings;
            // A missing or non-positive saved width falls back to window.Width, and the result is
            // never below MinWidth; for example, saved 640 with MinWidth 800 gives 800.
            var width = Math.Max(
                window.MinWidth,
                settings?.WindowWidth is > 0 and var savedWidth ? savedWidth : window.Width);
            var height = Math.Max(
                window.MinHeight,
                settings?.WindowHeight is > 0 and var savedHeight ? savedHeight : window.Height);

            var sidecar = ReadSidecar();

            // The display the window was last on, if it is still attached.
            var screens = window.Screens;
            Avalonia.Platform.Screen? target = null;
            if (sidecar is not null && screens is not null)
            {
                // Probes a point 100 px right of and 16 px below the saved corner. For example, a
                // window saved at X -5 probes X 95, which still lands on its screen.
                var grab = new PixelPoint(sidecar.X + 100, sidecar.Y + 16);
                target = screens.All.FirstOrDefault(sc => sc.WorkingArea.Contains(grab));
            }
            // Falls back from the remembered screen to the primary screen, then to any screen.
            var screen = target ?? screens?.Primary ?? screens?.All.FirstOrDefault();

            if (screen is not null)
            {
                // WorkingArea is in device pixels, so dividing by scaling gives DIPs; a
                // non-positive scaling is treated as 1. For example, 2560 px at scale 2 caps the
                // width at 1280, though MinWidth still wins.
                var scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
                var area = screen.WorkingArea;
                width = Math.Max(window.MinWidth, Math.Min(width, area.Width / scale));
                height = Math.Max(window.MinHeight, Math.Min(height, area.Height / scale));

                // Position only on a display that is still attached, clamped
                // into its working area; otherwise the startup location decides.
                if (target is not null && sidecar is not null)
                {
                    // Converts size back to pixels for clamping; for example, 1280 DIP at scale 2
                    // gives w = 2560.
                    var w = (int)Math.Round(width * scale);
                    var h = (int)Math.Round(height * scale);
                    window.WindowStartupLocation = WindowStartupLocation.Manual;
                    // The Math.Max keeps the upper bound at or above the lower bound when the
                    // window is wider than the area. For example, with area 0–1920 and w 2000, the
                    // bound is max(0, -80) = 0, so X = 0.
                    window.Position = new PixelPoint(
                        Math.Clamp(sidecar.X, area.X, Math.Max(area.X, area.Right - w)),
                        Math.Clamp(sidecar.Y, area.Y, Math.Max(area.Y, area.Bottom - h)));
                    // Seeds the remembered Normal position so that a Save while still maximised
                    // uses it.
                    _normalPos = window.Position;
                }
            }

            window.Width = width;
            window.Height = height;
            _normalSize = new Size(width, height);

            if (sidecar?.Maximised == true)
            {
                // Applied after the Normal size is set, so un-maximising returns to that size.
                window.WindowState = WindowState.Maximized;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"window placement not restored: {ex.GetType().Name}");
        }
    }

    public static void Track(Window window)
    {
        // Only Normal-state events are recorded, so maximising or minimising never overwrites the
        // remembered geometry.
        window.PositionChanged += (_, e) =>
        {
            if (window.WindowState == WindowState.Normal)
            {
                _normalPos = e.Point;
            }
        };
        window.SizeChanged += (_, e) =>
        {
            if (window.WindowState == WindowState.Normal)
            {
                _normalSize = e.NewSize;
            }
        };
        // Runs on every Closing, including closes that TrayIntegration later cancels.
        window.Closing += (_, _) => Save(window);
    }

    public static void Save(Window window)
    {
        try
        {
            var settings = Svc.Settings;
            if (settings is null)
            {
                // Without settings, neither the size nor the sidecar is written.
                return;
            }

            var normal = window.WindowState == WindowState.Normal;
            // ClientSize is what Restore later feeds back into Width and Height.
            var size = normal ? window.ClientSize : _normalSize ?? window.ClientSize;
            var pos = normal ? window.Position : _normalPos ?? window.Position;

            // An undersized size is not stored, but the position and flag below are still written.
            if (size.Width >= window.MinWidth && size.Height >= window.MinHeight)
            {
                settings.WindowWidth = Math.Round(size.Width);
                settings.WindowHeight = Math.Round(size.Height);
                settings.Save();
            }

            WriteSidecar(new Placement
            {
                X = pos.X,
                Y = pos.Y,
                Maximised = window.WindowState == WindowState.Maximized,
            });
        }
        catch (Exception ex)
        {
            Log.Warn($"window placement not saved: {ex.GetType().Name}");
        }
    }

    private static Placement? ReadSidecar()
    {
        try
        {
            // A missing file yields null, which makes Restore skip positioning and the maximised
            // state.
            return File.Exists(SidecarPath)
                ? JsonSerializer.Deserialize<Placement>(File.ReadAllText(SidecarPath))
                : null;
        }
        catch
        {
            // Corrupt: fall back to the defaults.
            return null;
        }
    }

    private static void WriteSidecar(Placement p)
    {
        try
        {
            // Write-then-rename so a forced shutdown cannot leave a
            // truncated sidecar.
            var tempPath = SidecarPath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(p));
            // The overwriting move replaces any earlier sidecar in one step.
            File.Move(tempPath, SidecarPath, overwrite: true);
        }
        catch
        {
            // Best effort; the next clean close plus save covers it.
        }
    }

    /// <summary>
    /// The property names are the JSON keys; keys absent from an older file deserialize as 0 or
    /// false.
    /// </summary>
    private sealed class Placement
    {
        public int X
        {
            get; set;
        }
        public int Y
        {
            get; set;
        }
        public bool Maximised
        {
            get; set;
        }
    }
}
