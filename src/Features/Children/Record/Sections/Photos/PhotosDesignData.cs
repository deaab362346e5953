/*
 * Builds fake photo data for the photos section's design mode and draws each picture on demand
 * with SkiaSharp. Apply reads PHOTOS_DESIGN_STATE and turns the fixed Rows table into
 * ChildPhotoRow records dated from one reference day. It passes them to SetPhotos along with a
 * factory that maps each row back to a DesignPhotoRef. Each DesignPhotoRef renders its scene only
 * when FetchAsync is called, returning JPEG bytes from Draw. The state string picks the loading,
 * empty, main-only, error, expanded or viewer variants, and the viewer variants rely on SetPhotos
 * having filled AllTiles before OpenAt runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using SkiaSharp;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;

/// <summary>
/// Synthetic photo timeline for the photos design mode and its state/viewer modes —
/// generated pictures, never real child photos (privacy). Lives next to the section rather than
/// inline in the design runner because the data and the renderings are both big and shouldn't
/// slow down the ordinary screens the runner also serves.
/// </summary>
internal static class PhotosDesignData
{
    // (caption, days ago, hour, how it's drawn, highlighted) — 18 rows over a few weeks, so the
    // day-grouping layout, detail pane and viewer all get exercised, plus 5 'highlighted' picks.
    private static readonly (string? Caption, int Ago, int Hr, Scene Visual, bool Hi)[] Rows =
    {
        ("Painting at the easel", 1, 10, Scene.Easel, false),
        ("Tallest tower yet", 1, 14, Scene.Blocks, true),
        (null, 2, 9, Scene.Garden, false),
        ("Sand tray explorers", 3, 11, Scene.Sand, false),
        ("Planting sunflower seeds", 4, 10, Scene.Garden, true),
        ("Water play", 7, 15, Scene.Water, false),
        (null, 8, 13, Scene.Easel, false),
        ("Story time on the big rug", 9, 11, Scene.Books, false),
        ("Rainbow printing", 10, 10, Scene.Rainbow, true),
        ("Den building", 11, 14, Scene.Blocks, false),
        (null, 14, 9, Scene.Water, false),
        ("Autumn leaf hunt", 15, 11, Scene.Leaves, false),
        ("Counting shells", 16, 10, Scene.Sand, true),
        ("Messy play", 17, 14, Scene.Rainbow, false),
        ("Quiet reading corner", 18, 13, Scene.Books, false),
        (null, 21, 10, Scene.Leaves, true),
        ("Sunflowers are up!", 22, 11, Scene.Garden, false),
        ("Big painting together", 23, 15, Scene.Easel, false),
    };

    /// <summary>
    /// Scene picks the branch in Draw. Portrait has no entry in Rows and is used only for the main
    /// photo, which reaches the switch's default branch.
    /// </summary>
    internal enum Scene { Easel, Blocks, Garden, Sand, Water, Books, Rainbow, Leaves, Portrait }

    /// <summary>
    /// The order matters: photos are set before ApplyDesignState, and both run before any viewer is
    /// opened.
    /// </summary>
    public static void Apply(PhotosSectionViewModel vm, HubChild child)
    {
        // A missing variable behaves like any unrecognised value: the full timeline plus main
        // photo, collapsed, with no error.
        var state = Environment.GetEnvironmentVariable("PHOTOS_DESIGN_STATE") ?? "";
        // Loading returns before SetPhotos, so the view model gets no rows and no main photo in
        // this state.
        if (state == "loading") { vm.IsLoading = true; return; }

        // A fixed reference day keeps timestamps and day groups identical from run to run.
        var today = new DateTimeOffset(2026, 9, 30, 0, 0, 0, TimeSpan.FromHours(1));
        // Only "empty" also drops the main photo below, so "mainonly" and "error" still show the
        // main picture with an empty timeline.
        var rows = state is "empty" or "mainonly" or "error"
            ? new List<ChildPhotoRow>()
            : Rows.Select((r, i) =>
            {
                // Minutes come from (7 * i) % 50, which keeps times within a day distinct. For
                // example, index 2 (Ago 2, Hr 9) becomes two days before the reference at 09:14,
                // and index 8 becomes ten days before at 10:06. The "design-{i}" id is the key the
                // factory below looks up.
                var row = new ChildPhotoRow
                {
                    Id = $"design-{i}", ImagePath = $"design/{i}.jpg", Caption = r.Caption,
                    CreatedAt = today.AddDays(-r.Ago).AddHours(r.Hr).AddMinutes(7 * i % 50),
                };
                return row;
            }).ToList();
        // Seeds and visuals keyed by row index in the id: both returned below from one lookup,
        // so rows can be added or reordered without silently swapping two pixel patterns.
        var byId = Rows.Select((r, i) => (Id: $"design-{i}", r.Visual, r.Hi, I: i)).ToDictionary(x => x.Id, x => (x.Visual, x.Hi, x.I));
        // The main photo's key, "design-main", is not in byId. It is built directly, as a portrait
        // with its own fixed seed.
        PhotoRef? main = state == "empty" ? null : new DesignPhotoRef("design-main", Scene.Portrait, true, 99);

        // The factory finds each row's scene, highlight flag and index through its Id. Every row's
        // Id is built from the same Rows index as byId, so each lookup succeeds.
        vm.SetPhotos(
            null, rows,
            row => new DesignPhotoRef(row.Id, byId[row.Id].Visual, byId[row.Id].Hi, byId[row.Id].I), main);
        // Only "error" passes a localized offline message, and only "expanded" sets the second
        // flag.
        vm.ApplyDesignState(state == "error" ? Loc.T("child-sec-photos.design.offline") : null, state == "expanded");

        // The viewer states all open the viewer on tile index 3. "saved" then also shows the saved
        // confirmation.
        if (state is "viewer" or "viewer-loading" or "viewer-cold" or "saved")
        {
            // viewer-cold = nothing requested at all, the real open path.
            if (state != "viewer-cold" && vm.AllTiles.Count > 3) vm.AllTiles[3].EnsureLoaded();
            vm.OpenAt(3);
            // Viewer is null-checked because OpenAt may not have produced one. The file name
            // starts with the child's name.
            if (state == "saved") vm.Viewer?.ApplyDesignSaved(child.Name + " 2026-09-27 4.jpg");
        }
    }

    /// <summary>Pixmap stand-ins, one recognisable scene each.</summary>
    private sealed class DesignPhotoRef(string key, Scene scene, bool portrait, int seed) : PhotoRef
    {
        /// <summary>
        /// Key is either a row id or "design-main", matching what Apply hands to SetPhotos.
        /// </summary>
        public override string Key { get; } = key;
        /// <summary>
        /// The picture is drawn synchronously on the calling thread before the completed task is
        /// returned, and the token is not consulted.
        /// </summary>
        public override Task<byte[]> FetchAsync(CancellationToken ct) => Task.FromResult(Draw(scene, portrait, seed));
    }

    /// <summary>
    /// The Random is seeded, so equal scene, orientation and seed always give the same pixels. Each
    /// call creates and disposes its own surface and paint.
    /// </summary>
    private static byte[] Draw(Scene scene, bool portrait, int seed)
    {
        // Hue wraps modulo 360. Saturation and value use SkiaSharp's 0–100 scale.
        SKColor Hsv(float hue, float cx, float cy) => SKColor.FromHsv(hue % 360, cx, cy);
        // Portraits are 720×960 and landscapes 1200×900.
        var (w, h) = portrait ? (720, 960) : (1200, 900);
        // The scene value is mixed into the seed so rows sharing an index pattern still differ.
        // For example, index 1 with Blocks (value 1) seeds 7920.
        var rng = new Random(seed * 7919 + (int)scene);
        using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        var c = surface.Canvas;
        // One paint is shared by every shape, so each draw uses whatever Fill, Grad or a direct
        // assignment set last.
        using var p = new SKPaint { IsAntialias = true };

        // Fill clears the shader, because a leftover gradient shader would override Color.
        void Fill(SKColor col) { p.Shader = null; p.Color = col; p.Style = SKPaintStyle.Fill; }
        // Vertical gradient from y0 to y1. Clamp repeats the end colours outside that span.
        void Grad(SKColor top, SKColor bottom, float y0, float y1)
        {
            p.Shader = SKShader.CreateLinearGradient(new SKPoint(0, y0), new SKPoint(0, y1),
                [top, bottom], SKShaderTileMode.Clamp);
            p.Style = SKPaintStyle.Fill;
        }

        switch (scene)
        {
            case Scene.Easel: // paper on an easel with paint blobs
                Grad(Hsv(35, 18, 96), Hsv(30, 26, 84), 0, h);
                c.DrawRect(0, 0, w, h, p);
                Fill(Hsv(28, 45, 55));
                c.DrawRect(w * 0.18f, h * 0.12f, w * 0.03f, h * 0.85f, p);
                c.DrawRect(w * 0.79f, h * 0.12f, w * 0.03f, h * 0.85f, p);
                Fill(SKColors.White);
                c.DrawRoundRect(w * 0.14f, h * 0.1f, w * 0.72f, h * 0.62f, 8, 8, p);
                // Nine blobs are drawn, centred within 0.24–0.76 of the width and 0.2–0.62 of the
                // height, with radii 30–99.
                for (int i = 0; i < 9; i++)
                {
                    Fill(Hsv(rng.Next(360), 70, 92).WithAlpha(215));
                    c.DrawCircle(w * (0.24f + (float)rng.NextDouble() * 0.52f),
                                 h * (0.2f + (float)rng.NextDouble() * 0.42f),
                                 30 + rng.Next(70), p);
                }
                Fill(Hsv(28, 45, 50));
                c.DrawRect(w * 0.12f, h * 0.72f, w * 0.76f, h * 0.035f, p);
                break;
            case Scene.Blocks: // tower of brick boxes
            {
                Grad(Hsv(200, 12, 97), Hsv(200, 18, 88), 0, h * 0.7f);
                c.DrawRect(0, 0, w, h * 0.7f, p);
                Fill(Hsv(30, 35, 72));
                c.DrawRect(0, h * 0.7f, w, h * 0.3f, p);
                // Blocks stack upward from the floor line at 0.7h. Each is 0.085h tall and drawn 4
                // px shorter to leave a visible gap.
                float top = h * 0.7f; float bw = w * 0.22f;
                for (int i = 0; i < 6; i++)
                {
                    float bh = h * 0.085f; float x = w * 0.39f + (float)(rng.NextDouble() - 0.5) * w * 0.05f;
                    // (i + seed) % 6 rotates the palette per photo. With seed 1, the bottom block
                    // gets hue 45.
                    Fill(Hsv(new[] { 0, 45, 120, 205, 280, 30 }[(i + seed) % 6], 70, 90));
                    top -= bh;
                    c.DrawRoundRect(x, top, bw, bh - 4, 6, 6, p);
                }
                Fill(Hsv(50, 70, 95));
                c.DrawRoundRect(w * 0.12f, h * 0.62f, w * 0.12f, h * 0.08f, 6, 6, p);
                Fill(Hsv(140, 60, 75));
                c.DrawCircle(w * 0.8f, h * 0.66f, h * 0.045f, p);
                break;
            }
            case Scene.Garden: // stemmed flowers
                Grad(Hsv(205, 45, 95), Hsv(195, 15, 99), 0, h * 0.62f);
                c.DrawRect(0, 0, w, h * 0.62f, p);
                Fill(Hsv(48, 70, 100));
                c.DrawCircle(w * 0.82f, h * 0.16f, h * 0.08f, p); // sun
                Grad(Hsv(110, 55, 72), Hsv(100, 60, 52), h * 0.62f, h);
                c.DrawRect(0, h * 0.62f, w, h * 0.38f, p);
                // four stemmed flowers (real garden photos are usually groups)
                for (int f = 0; f < 4; f++)
                {
                    // Flower centres sit near 0.15, 0.37, 0.59 and 0.81 of the width plus a little
                    // jitter. Each stem runs from the centre down to 0.72h.
                    float fx = w * (0.15f + f * 0.22f + (float)rng.NextDouble() * 0.05f), fy = h * (0.3f + (float)rng.NextDouble() * 0.15f);
                    Fill(Hsv(115, 60, 50));
                    c.DrawRect(fx - 4, fy, 8, h * 0.72f - fy, p);
                    Fill(Hsv(45, 85, 98));
                    // Twelve petals are placed every 30° (π/6) on a radius of 38 around the
                    // centre.
                    for (int i = 0; i < 12; i++)
                    {
                        double a = i * Math.PI / 6;
                        c.DrawCircle(fx + (float)Math.Cos(a) * 38, fy + (float)Math.Sin(a) * 38, 20, p);
                    }
                    Fill(Hsv(25, 70, 45));
                    c.DrawCircle(fx, fy, 28, p);
                }
                break;
            case Scene.Sand: // tray with diggings
                Grad(Hsv(40, 30, 92), Hsv(35, 40, 80), 0, h);
                c.DrawRect(0, 0, w, h, p);
                Fill(Hsv(205, 30, 55));
                c.DrawRoundRect(w * 0.08f, h * 0.12f, w * 0.84f, h * 0.76f, 30, 30, p);
                Grad(Hsv(42, 38, 94), Hsv(38, 45, 86), h * 0.15f, h * 0.85f);
                c.DrawRoundRect(w * 0.11f, h * 0.16f, w * 0.78f, h * 0.68f, 22, 22, p);
                // Fourteen pale ovals are scattered inside the inner tray.
                for (int i = 0; i < 14; i++)
                {
                    Fill(Hsv(rng.Next(10, 40), 20 + rng.Next(30), 96));
                    c.DrawOval(w * (0.18f + (float)rng.NextDouble() * 0.64f),
                               h * (0.24f + (float)rng.NextDouble() * 0.52f),
                               16 + rng.Next(18), 12 + rng.Next(10), p);
                }
                Fill(Hsv(0, 70, 88));
                c.DrawRoundRect(w * 0.62f, h * 0.30f, w * 0.10f, h * 0.14f, 10, 10, p);
                break;
            case Scene.Water: // tub, soap bubbles
                Grad(Hsv(190, 10, 96), Hsv(190, 16, 86), 0, h);
                c.DrawRect(0, 0, w, h, p);
                Grad(Hsv(195, 70, 88), Hsv(210, 75, 70), h * 0.2f, h * 0.85f);
                c.DrawRoundRect(w * 0.10f, h * 0.20f, w * 0.80f, h * 0.62f, 40, 40, p);
                // Style is switched to Stroke directly for the ripples. The Fill call that follows
                // resets it for the solid shapes.
                p.Shader = null; p.Style = SKPaintStyle.Stroke; p.StrokeWidth = 5; p.Color = SKColors.White.WithAlpha(120);
                // Five ripples grow with i: width 40 + 22i, height 14 + 8i.
                for (int i = 0; i < 5; i++)
                    c.DrawOval(w * (0.3f + (float)rng.NextDouble() * 0.4f), h * (0.4f + (float)rng.NextDouble() * 0.25f),
                               40 + i * 22, 14 + i * 8, p);
                Fill(Hsv(50, 80, 98));
                c.DrawOval(w * 0.35f, h * 0.45f, 50, 32, p);
                c.DrawCircle(w * 0.35f + 40, h * 0.45f - 30, 24, p);
                Fill(Hsv(20, 80, 95));
                c.DrawRoundRect(w * 0.62f, h * 0.55f, 90, 60, 12, 12, p);
                break;
            case Scene.Books: // low shelf of spines
            {
                Grad(Hsv(30, 15, 95), Hsv(25, 22, 88), 0, h * 0.6f);
                c.DrawRect(0, 0, w, h * 0.6f, p);
                Fill(Hsv(350, 40, 72));
                c.DrawRect(0, h * 0.6f, w, h * 0.4f, p);
                Fill(Hsv(350, 30, 80));
                for (int i = 0; i < 8; i++) c.DrawCircle(w * (i / 7f), h * 0.8f, h * 0.05f, p);
                float x = w * 0.14f;
                for (int i = 0; i < 9; i++)
                {
                    float bw = w * (0.05f + (float)rng.NextDouble() * 0.03f);
                    float bh = h * (0.28f + (float)rng.NextDouble() * 0.12f);
                    Fill(Hsv(rng.Next(360), 55, 80));
                    c.DrawRect(x, h * 0.58f - bh, bw, bh, p);
                    x += bw + 6;
                }
                Fill(Hsv(28, 40, 60));
                c.DrawRect(w * 0.1f, h * 0.58f, w * 0.8f, h * 0.03f, p);
                break;
            }
            case Scene.Rainbow: // painted arc
            {
                Fill(Hsv(45, 8, 98));
                c.DrawRect(0, 0, w, h, p);
                p.Shader = null; p.Style = SKPaintStyle.Stroke; p.StrokeWidth = w * 0.045f; p.StrokeCap = SKStrokeCap.Round;
                int[] cols = { 0, 30, 55, 120, 200, 265 };
                for (int i = 0; i < cols.Length; i++)
                {
                    p.Color = Hsv(cols[i], 65, 95).WithAlpha(230);
                    // Radii shrink by 0.048w per band. At w = 1200 they run from 456 down to 168,
                    // and a start of 180° with a 180° sweep draws the upper half centred at 0.78h.
                    float r = w * 0.38f - i * w * 0.048f;
                    c.DrawArc(new SKRect(w / 2f - r, h * 0.78f - r, w / 2f + r, h * 0.78f + r), 180, 180, false, p);
                }
                // Switched back to fill so the confetti dots are solid rather than outlined.
                p.Style = SKPaintStyle.Fill;
                for (int i = 0; i < 18; i++)
                {
                    p.Color = Hsv(rng.Next(360), 60, 95).WithAlpha(180);
                    c.DrawCircle(rng.Next(w), rng.Next(h), 6 + rng.Next(14), p);
                }
                break;
            }
            case Scene.Leaves: // fallen leaves
                Grad(Hsv(35, 25, 90), Hsv(25, 35, 75), 0, h);
                c.DrawRect(0, 0, w, h, p);
                for (int i = 0; i < 26; i++)
                {
                    Fill(Hsv(new[] { 10, 25, 38, 50, 5 }[rng.Next(5)], 75, 70 + rng.Next(25)));
                    // Save and Restore surround each translate and rotate so the transforms don't
                    // pile up across leaves.
                    c.Save();
                    c.Translate(rng.Next(w), rng.Next(h));
                    c.RotateDegrees(rng.Next(360));
                    c.DrawOval(0, 0, 50 + rng.Next(30), 22 + rng.Next(10), p);
                    c.Restore();
                }
                break;
            // Default covers Portrait and any Scene without its own case.
            default: // Portrait
                Grad(Hsv(170, 25, 85), Hsv(180, 35, 65), 0, h);
                c.DrawRect(0, 0, w, h, p);
                Fill(Hsv(175, 30, 95).WithAlpha(210));
                c.DrawCircle(w / 2f, h * 0.4f, w * 0.2f, p);
                c.DrawOval(w / 2f, h * 0.95f, w * 0.36f, h * 0.28f, p);
                break;
        }

        // The surface is snapshotted, then encoded as JPEG at quality 88. ToArray hands back the
        // bytes as an array before the data is disposed.
        using var img = surface.Snapshot();
        using var data = img.Encode(SKEncodedImageFormat.Jpeg, 88);
        return data.ToArray();
    }
}
