/*
 * Builds a fixed sample timeline for design mode: fourteen observations, nine photos and eight
 * mood check-ins, each placed a set number of days before Today. Authors stands in for the name
 * lookup that AuthorDirectory would otherwise make, and AttendanceOn answers any requested day
 * from the calendar alone. Data builds fresh lists on every call, using local helpers that number
 * ids in call order, and sorts observations and photos before returning them.
 */
namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

using System;
using System.Collections.Generic;
using System.Linq;
using ZalvoVo.Desktop.Models;

/// <summary>
/// Sample data this section is designed against — Oliver Khan, Willow Room, a settled child with
/// months of history. Exists so the screen can be built and judged in design mode without a live
/// session.
///
/// Attendance is derived from the calendar rather than fixed, so any requested week has data.
/// </summary>
internal static class ObservationsDesign
{
    /// <summary>Wednesday 2026-09-30.</summary>
    public static readonly DateOnly Today = new(2026, 9, 30);

    /// <summary>
    /// These ids only tie sample observations to Authors. You has no Authors entry, so NameFor
    /// labels its notes as the caller's only when it equals the signed-in user id, and otherwise
    /// falls back to the generic staff label.
    /// </summary>
    private const string You = "00000000-0000-0000-0000-000000000001";
    private const string Priya = "d0000000-0000-0000-0000-00000000000a";
    private const string Tom = "d0000000-0000-0000-0000-00000000000b";
    private const string Grace = "d0000000-0000-0000-0000-00000000000c";
    private const string Tablet = "d0000000-0000-0000-0000-00000000000d";

    /// <summary>Resolves the sample's authors without <c>people.list</c>, which is unreachable here.</summary>
    public static Dictionary<string, string> Authors => new()
    {
        [Priya] = "Priya Shah",
        [Tom] = "Tom Bennett",
        [Grace] = "Grace Adeyemi",
        [Tablet] = "Willow Room tablet",
    };

    /// <summary>The sample child.</summary>
    public static HubChild Child => new()
    {
        Id = "c0000000-0000-0000-0000-000000000042",
        DisplayName = "Oliver Khan",
        FirstName = "Oliver",
        LastName = "Khan",
        Status = "active",
        ConsentPhotos = true,
    };

    /// <summary>
    /// Observations are ordered by date, then by creation time, newest first.
    /// </summary>
    public static ChildObservationData Data()
    {
        // Each entry gives id, days before Today, hour, minute, author, mood score, label, zone,
        // curriculum area, objective and text. The list is re-sorted on return. Observation 12, at
        // 22 days back, is the unwell day that AttendanceOn marks as collected early.
        var observations = new List<ObservationRow>
        {
            Obs(1,  0, 14, 15, You,   5, "Excited", "green",  "Music",          "Keep a steady beat with a partner",  "Oliver chose the hand drums at group time and **kept a steady beat** for the whole of \"Row, Row, Row Your Boat\". He watched Maya and matched her speed when she slowed down, then asked to lead the next song. He counted everyone in with \"one, two, three, GO!\"", food: "Most of his pasta bake, all of his apple slices", drink: "Water, one full cup"),
            Obs(2,  0, 10, 40, Priya, 4, "Focused", "green",  "Forest School",  "Use tools safely with support",      "Out in the woodland area Oliver used the **potato peeler to whittle a stick** for over ten minutes. He held the stick away from his body without a reminder and told Tom \"you go away from you, not towards\". He wanted to take the stick home to show his mum."),
            Obs(3,  1, 11,  5, Tom,   3, "Silly",   "yellow", "Physical Education", "Wait for a turn in a group game", "During parachute games Oliver found it hard to wait for his name to be called and ran underneath twice. With a visual countdown he managed the last three rounds and cheered for his friends.", food: "Half his sandwich, yoghurt", drink: "Milk"),
            Obs(4,  2, 13, 30, Grace, 4, "Calm",    "green",  "Art",            "Mix two colours to make a new one",  "Oliver mixed blue and yellow and said **\"it's gone green like the grass!\"**. He then tried red and yellow on his own and named the colour orange."),
            Obs(5,  5, 10, 20, Tablet,2, "Tired",   "blue",   "Cooking",        null,                                  "Oliver was quieter than usual during the fruit kebab activity and sat close to an adult. He threaded four pieces of fruit and ate two. Mum mentioned at drop-off that he woke early.", food: "Fruit kebab, a few crackers", drink: "Water"),
            Obs(6,  6, 14,  0, Priya, 5, "Happy",   "green",  "Science",        "Make and test a prediction",         "At the water tray Oliver predicted the conker would sink and the cork would float. He tested both, then collected more objects to try. **He sorted them into two hoops** without being asked."),
            Obs(7,  8,  9, 50, You,   4, "Focused", "green",  "Music",          null,                                  "Oliver joined in with the actions to the new hello song and remembered most of the words by the second verse."),
            Obs(8,  9, 11, 40, Tom,   2, "Frustrated","yellow","Physical Education","Manage feelings when a game ends","Oliver became upset when outdoor time ended because he had not had a go on the balance bike. He used the calm-down corner for five minutes and then told Tom how he felt. He had the first turn after lunch."),
            Obs(9,  12,13, 10, Grace, 4, "Calm",    "green",  "Art",            null,                                  "Oliver spent a long time printing with leaves and chose the biggest leaf \"because it has the most lines\"."),
            Obs(10, 15,10, 30, Priya, 5, "Happy",   "green",  "Forest School",  null,                                  "Oliver found a snail on the log pile and fetched a magnifying glass. He shared it with two friends and described its shell as \"a swirl like a lolly\"."),
            Obs(11, 19,14, 20, Tablet,3, "Silly",   "yellow", "Cooking",        null,                                  "Oliver helped measure flour for the bread rolls. He enjoyed the mess more than the measuring but did knead his own roll."),
            Obs(12, 22,11,  0, Tom,   1, "Unwell",  "blue",   null,             null,                                  "Oliver said his tummy hurt and did not want to play outside. Mum was called and collected him at 11:30."),
            Obs(13, 26,10, 15, Grace, 4, "Calm",    "green",  "Music",          null,                                  "Oliver tapped out the syllables in his own name and then in his friends' names."),
            Obs(14, 29,13, 45, Priya, 4, "Focused", "green",  "Science",        null,                                  "Oliver planted a sunflower seed and drew a picture of what he thinks it will look like \"when it's taller than me\"."),
        };

        // Photo increments p before using it, so the first call yields id p001 and image
        // design-1.jpg, which SeedFor parses back to seed 1.
        var photos = new List<ChildPhotoRow>();
        // Must be assigned before the first Photo call, because the local function captures and
        // mutates it.
        var p = 0;
        // Arguments are days before Today, hour and minute. On day 0 the 14:12 photo is added
        // after the 10:32 and 10:35 ones, so only the final sort puts it first.
        Photo(0, 10, 32, caption: "Whittling in the woodland");
        Photo(0, 10, 35);
        Photo(0, 14, 12, caption: "Drums at group time");
        Photo(2, 13, 25);
        Photo(2, 13, 28, caption: "Green like the grass");
        Photo(6, 13, 55);
        Photo(6, 13, 58);
        Photo(6, 14,  2);
        Photo(15,10, 25);

        // Every check-in is stamped 08:40, and the days back rise with each call, so this list is
        // already newest first and is returned without sorting.
        var checkins = new List<MoodCheckinRow>();
        var c = 0;
        Mood(0, "great"); Mood(1, "good"); Mood(3, "ok"); Mood(5, "low");
        Mood(7, "good"); Mood(9, "ok"); Mood(13, "great"); Mood(20, "good");

        // Observations sort on Date, then CreatedAt, both descending, so two notes from the same
        // day appear latest time first.
        return new ChildObservationData
        {
            Observations = observations.OrderByDescending(o => o.Date).ThenByDescending(o => o.CreatedAt).ToList(),
            Photos = photos.OrderByDescending(x => x.CreatedAt).ToList(),
            Checkins = checkins,
        };

        // Declared after the return but callable above it, as C# local functions are; it appends
        // to photos and advances p, both captured from Data.
        void Photo(int daysAgo, int h, int m, string? caption = null) => photos.Add(new ChildPhotoRow
        {
            Id = $"p{++p:D3}",
            ImagePath = $"children/{Child.Id}/design-{p}.jpg",
            ImageUrl = null,
            Caption = caption,
            CreatedAt = At(daysAgo, h, m),
        });

        // Works like Photo with its own counter c, giving ids m001 to m008 and tying each row to
        // the sample child's id.
        void Mood(int daysAgo, string mood) => checkins.Add(new MoodCheckinRow
        {
            Id = $"m{++c:D3}",
            ChildId = Child.Id,
            Mood = mood,
            At = At(daysAgo, 8, 40),
        });
    }

    /// <summary>The number in a sample photo's id, or 0 when it has none.</summary>
    public static int SeedFor(ChildPhotoRow row) => int.TryParse(row.Id.TrimStart('p'), out var seed) ? seed : 0;

    /// <summary>
    /// Gives two rows, am and pm, for any weekday, so any week the screen asks for has attendance.
    /// </summary>
    public static List<AttendanceRow> AttendanceOn(DateOnly day)
    {
        // Weekends return an empty list, not absent rows.
        if (day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) return []; // not a day the child is there

        var date = ObsDates.Iso(day);

        // Twenty-two days back matches observation 12: present in the morning with an
        // early-collection note, absent in the afternoon.
        if (day == Today.AddDays(-22)) return new()
        {
            new AttendanceRow { Date = date, TimeSlot = "am", Status = "present", Notes = "Collected early, unwell" },
            new AttendanceRow { Date = date, TimeSlot = "pm", Status = "absent" },
        };

        // Yesterday is a late morning arrival followed by a normal afternoon.
        if (day == Today.AddDays(-1)) return new()
        {
            new AttendanceRow { Date = date, TimeSlot = "am", Status = "late", Notes = "Arrived 09:25" },
            new AttendanceRow { Date = date, TimeSlot = "pm", Status = "present" },
        };

        // Every other weekday is present in both slots.
        return new()
        {
            new AttendanceRow { Date = date, TimeSlot = "am", Status = "present" },
            new AttendanceRow { Date = date, TimeSlot = "pm", Status = "present" },
        };
    }

    // ── factories ────────────────────────────────────────────────────────

    private static DateTimeOffset At(int daysAgo, int h, int m) => new DateTimeOffset(Today.ToDateTime(new TimeOnly(h, m)), TimeSpan.FromHours(1)).AddDays(-daysAgo);

    /// <summary>
    /// Date is the ISO form of Today minus daysAgo, while CreatedAt comes from At with the same
    /// daysAgo, so both always fall on the same day in the fixed +1 hour offset. For example, id 3
    /// with daysAgo 1 gives o003, dated the day before Today at 11:05.
    /// </summary>
    private static ObservationRow Obs(int id, int daysAgo, int h, int m, string author, int? score, string label, string zone, string? area, string? objective, string content, string? food = null, string? drink = null) => new()
    {
        Id = $"o{id:D3}",
        ChildId = Child.Id,
        StaffId = author,
        Date = ObsDates.Iso(Today.AddDays(-daysAgo)),
        CreatedAt = At(daysAgo, h, m),
        MoodScore = score,
        MoodLabel = label,
        Zone = zone,
        Curriculum = area,
        LearningObjective = objective,
        Content = content,
        Food = food,
        Drink = drink,
    };
}
