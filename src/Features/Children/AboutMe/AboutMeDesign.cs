/*
 * Canned sheets, a saved list and a drawn portrait used only for design previews, with State
 * reporting the preview state named in the environment. Sheet builds one fictional child and can
 * reshape it through a variant name, Saved puts that child first in a list of further fictional
 * sheets, and Photo draws a portrait in memory and returns it as JPEG bytes. The only thing they
 * share is the Captured time, which sets every capture time so the previews come out the same on
 * every run.
 */
using SkiaSharp;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

/// <summary>
/// DESIGN-ONLY canned data: fictional sheets, a saved list and a drawn portrait for design
/// previews. <c>ABOUTME_DESIGN_STATE</c> is read from the environment.
/// </summary>
public static class AboutMeDesign
{
    /// <summary>
    /// Gives an empty string when the variable is unset, so callers never get null.
    /// </summary>
    public static string State
        => Environment.GetEnvironmentVariable("ABOUTME_DESIGN_STATE") ?? "";

    /// <summary>The fixed capture time of every design sheet.</summary>
    public static readonly DateTimeOffset Captured = new(2026, 9, 30, 9, 24, 0, TimeSpan.Zero);

    /// <summary>One fictional child with an emergency contact and a birthday (14 March).
    /// Sessions: Mon-Wed both sessions, Thu mornings only, Fri-Sun none. The variant
    /// "bare" gives a fresh child, "nophoto" drops the photo and "long" repeats every text
    /// field to stress the layout.</summary>
    public static AboutMeSheet Sheet(string variant = "")
    {
        // The full sheet is built first. Variants then change it in place, except "bare", which
        // returns a separate sheet.
        var sheet = new AboutMeSheet
        {
            ChildId = "design-oliver",
            Name = "Oliver Khan",
            PhotoUrl = "design",
            PlaceName = "Willow Room",
            BirthDay = 14,
            BirthMonth = 3,
            Allergies = "Peanuts and tree nuts — his auto-injector is in the red bag on his peg, and a spare is in the office. Mild reaction to kiwi.",
            Medication = "Blue reliever inhaler with a spacer: two puffs before outdoor play when it's cold, or if he's wheezy.",
            Diagnosis = "Mild asthma. Autism assessment in progress — a five-minute warning before a change of activity really helps.",
            Likes = "Dinosaurs (the stegosaurus most of all), the water tray, building tall towers and helping to set the table at lunch.",
            DislikesTriggers = "Loud hand dryers and sudden noises — he'll cover his ears. Finds it hard when a game ends without warning; a sand timer helps.",
            Sessions = new()
            {
                ["mon"] = new AboutMeDay { Am = true, Pm = true },
                ["tue"] = new AboutMeDay { Am = true, Pm = true },
                ["wed"] = new AboutMeDay { Am = true, Pm = true },
                ["thu"] = new AboutMeDay { Am = true, Pm = false },
                // fri / sat / sun deliberately absent.
            },
            EmergencyName = "Samira Khan (Mum)",
            EmergencyPhone = "07700 900123",
            CapturedAt = Captured,
        };

        // Any variant not listed, including the default empty string, returns the full sheet
        // unchanged.
        switch (variant)
        {
            // Only the id, name, room and capture time are set, so no items, photo, birthday or
            // emergency contact are present.
            case "bare": // a fresh child with nothing on the sheet
                return new AboutMeSheet
                {
                    ChildId = "design-isla", Name = "Isla Brennan",
                    PlaceName = "Willow Room", CapturedAt = Captured,
                };
            case "nophoto":
                sheet.PhotoUrl = null;
                break;
            // Each line reads the field before assigning it, so it repeats the base text.
            // Allergies comes out as three copies joined by spaces, Diagnosis as four copies on
            // separate lines, Likes as four copies and DislikesTriggers as five.
            case "long":
                sheet.Name = "Maximilian Okonkwo-Fairweather";
                sheet.Allergies =
                    $"{sheet.Allergies} {sheet.Allergies} {sheet.Allergies}";
                sheet.Diagnosis =
                    $"{sheet.Diagnosis}\n{sheet.Diagnosis}\n{sheet.Diagnosis}\n{sheet.Diagnosis}";
                sheet.Likes = $"{sheet.Likes} {sheet.Likes} {sheet.Likes} {sheet.Likes}";
                sheet.DislikesTriggers =
                    $"{sheet.DislikesTriggers} {sheet.DislikesTriggers} {sheet.DislikesTriggers} {sheet.DislikesTriggers} {sheet.DislikesTriggers}";
                break;
        }
        return sheet;
    }

    /// <summary>A sample saved list: the demo child plus six fictional children, with
    /// capture times fixed relative to <see cref="Captured"/>.</summary>
    public static List<AboutMeSheet> Saved()
    {
        // The demo child goes in first, so list.Count is already 1 when the first Add runs.
        var list = new List<AboutMeSheet> { Sheet() };
        // A local function that appends to the captured list. A zero birthday day or month stands
        // for no birthday and is stored as null.
        void Add(string id, string name, string room, string? allergies, string? meds,
                 string? likes, int hoursAgo, int bd = 0, int bm = 0)
        {
            // The phone suffix comes from the count before this sheet is added. The first call
            // gives 100 + 1*37 = 137, the second 174 and the sixth 322, so each phone number
            // differs.
            list.Add(new AboutMeSheet
            {
                ChildId = id, Name = name, PlaceName = room,
                Allergies = allergies, Medication = meds, Likes = likes,
                BirthDay = bd == 0 ? null : bd,
                BirthMonth = bm == 0 ? null : bm,
                EmergencyName = "Parent",
                EmergencyPhone = $"07700 900{100 + list.Count * 37}",
                CapturedAt = Captured.AddHours(-hoursAgo),
            });
        }
        Add("design-amara", "Amara Osei", "Willow Room", null, null, "Painting, the book corner and the big red bus.", 26, 2, 7);
        Add("design-freddie", "Freddie Walsh", "Oak Room", "Dairy (milk protein) — oat milk only.", null, "Trains and the sandpit.", 3, 21, 11);
        // This reuses the id of the "bare" variant. It has no allergies, medication, likes or
        // birthday.
        Add("design-isla", "Isla Brennan", "Willow Room", null, null, null, 72);
        Add("design-leo", "Leo Nowak", "Oak Room", null, "Antihistamine syrup, 2.5ml, if hay fever flares up.", "Being outside, mud and minibeasts.", 1, 9, 5);
        Add("design-priya", "Priya Sharma", "Maple Room", "Egg.", null, "Dancing, dressing up and the home corner.", 50, 30, 1);
        Add("design-zach", "Zach Thompson-Reid", "Maple Room", null, null, "Lego, puzzles and counting everything.", 5, 17, 8);
        return list;
    }

    /// <summary>A sample portrait (head and shoulders on a gradient ground), drawn on demand
    /// with SkiaSharp and encoded as JPEG.</summary>
    public static byte[] Photo()
    {
        // A 360 by 360 canvas. Anything drawn outside it, such as the bottom of the shoulders down
        // to y 420, is cut off at the edge.
        var info = new SKImageInfo(360, 360);
        using var surface = SKSurface.Create(info);
        var canvas = surface.Canvas;

        using (var bg = new SKPaint { IsAntialias = true })
        {
            // A vertical gradient from the top edge to the bottom edge. Clamp holds the end
            // colours beyond those points.
            bg.Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0), new SKPoint(0, 360),
                [new SKColor(0xBF, 0xE3, 0xE0), new SKColor(0xF6, 0xE7, 0xC8)],
                SKShaderTileMode.Clamp);
            canvas.DrawRect(info.Rect, bg);
        }
        using (var shoulders = new SKPaint { IsAntialias = true, Color = new SKColor(0x5B, 0x8F, 0xD6) })
            canvas.DrawRoundRect(new SKRect(70, 250, 290, 420), 90, 90, shoulders);
        using (var skin = new SKPaint { IsAntialias = true, Color = new SKColor(0xC9, 0x8E, 0x62) })
        {
            canvas.DrawRect(new SKRect(160, 210, 200, 262), skin);   // neck
            // The head is drawn after the neck, so the circle (centre y 160, radius 78, reaching
            // down to y 238) covers the top of the neck.
            canvas.DrawCircle(180, 160, 78, skin);                   // head
        }
        using (var hair = new SKPaint { IsAntialias = true, Color = new SKColor(0x2E, 0x22, 0x1C) })
        {
            using var path = new SKPath();
            // Skia measures angles clockwise with y pointing down, so 180° swept by 180° traces
            // the top half of the oval. Close then joins the ends with a straight line at y 141,
            // giving a cap of hair from y 76 down to that line.
            path.AddArc(new SKRect(100, 76, 260, 206), 180, 180);
            path.Close();
            canvas.DrawPath(path, hair);
            canvas.DrawCircle(152, 164, 7, hair);                    // eyes
            canvas.DrawCircle(208, 164, 7, hair);
        }
        using (var smile = new SKPaint
        {
            IsAntialias = true, Color = new SKColor(0x2E, 0x22, 0x1C),
            Style = SKPaintStyle.Stroke, StrokeWidth = 5, StrokeCap = SKStrokeCap.Round,
        })
        using (var path = new SKPath())
        {
            // Starting at 20° and sweeping 140° traces the lower part of the oval, so the stroked,
            // open path curves upward at both ends like a smile.
            path.AddArc(new SKRect(155, 170, 205, 212), 20, 140);
            canvas.DrawPath(path, smile);
        }

        // The snapshot is taken only after every shape has been drawn. It is encoded as JPEG at
        // quality 90, and ToArray returns a managed array that is still usable after the image and
        // data are disposed.
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
        return data.ToArray();
    }
}
