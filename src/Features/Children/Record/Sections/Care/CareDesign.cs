namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

/// Fixtures for the page's empty and error states, switched on from outside:
/// CARE_DESIGN_STATE=empty, CARE_DESIGN_STATE=error, or unset for proof-of-life data.
internal static class CareDesign
{
    /// Read from the environment on every call.
    public static string State => Environment.GetEnvironmentVariable("CARE_DESIGN_STATE") ?? "";

    /// <summary>
    /// Every note dates itself to CareClock.DesignToday, not the real day.
    /// </summary>
    private static string Today => CareClock.Key(CareClock.DesignToday);

    /// A note with something to say: Sleepy, offered nothing, the quiet-corner line — the rows
    /// behind the page's one warning idea.
    public static MorningNote HeadsUpNote(string childId) => new()
    {
        Id = "design-note-1", ChildId = childId, Date = Today,
        Sleep = "poorly", Mood = "ok", Breakfast = false,
        MedicationAtHome = "Calpol (5 ml) at 6:45am — a slight temperature overnight, gone by breakfast.",
        Note = "Awake from 3am and missing his grandad, who went home yesterday after a week with us. "
            + "He might want the quiet corner and his blue blanket for a while this morning.",
    };

    /// A normal morning: sleep, mood and breakfast, nothing written.
    public static MorningNote CalmNote(string childId) => new()
    {
        Id = "design-note-2", ChildId = childId, Date = Today,
        Sleep = "well", Mood = "happy", Breakfast = true,
    };

    /// A parent's own morning: a settled child and one line about collection.
    public static MorningNote GuardianNote(string childId) => new()
    {
        Id = "design-note-3", ChildId = childId, Date = Today,
        Sleep = "ok", Mood = "happy", Breakfast = true,
        Note = "Grandad is collecting today at 3pm — he's on the list.",
    };

    /// One row per consent kind: mostly given, one refused, some dated.
    public static List<ChildConsentRow> Consents(string childId)
    {
        // Both empty and error give no consents from here, so the two states look the same in this
        // list. State is read from the environment on each call, so changing the variable takes
        // effect on the next call.
        if (State == "empty" || State == "error") return [];
        return
        [
            C("photos_internal", granted: true),
            C("photos_display", granted: true, expires: "2026-10-20"),
            C("photos_social", granted: false),
            C("first_aid", granted: true, expires: "2027-03-12"),
            C("suncream", granted: true, expires: "2026-09-01",
                note: "Factor 50 only — sent in with his bag."),
            C("outings", granted: true),
            C("emergency_medical", granted: true),
        ];

        // Ids come out as "design-" plus the kind, for example "design-first_aid". With one row
        // per kind they stay unique.
        ChildConsentRow C(string kind, bool granted, string? expires = null, string? note = null)
            => new()
            {
                Id = "design-" + kind, ChildId = childId, Kind = kind, Granted = granted,
                ExpiresAt = expires, Note = note,
            };
    }

    /// 11 entries over eight days: three days hold two entries each, one row is drink-only and
    /// one has no drink.
    public static List<FoodDrinkRow> Meals()
    {
        // Empty and error both give no meals.
        if (State == "empty" || State == "error") return [];
        return
        [
            H("2026-09-30", "Pasta bake with peas — asked for seconds", "Water"),
            H("2026-09-30", "Apple slices and a rice cake", "Milk"),
            H("2026-09-29", "Fish pie and broccoli (ate about half)", "Water"),
            H("2026-09-29", null, "Milk"),
            H("2026-09-28", "Chicken curry and rice", "Water"),
            H("2026-09-28", "Banana", null),
            H("2026-09-25", "Jacket potato with beans", "Water"),
            H("2026-09-24", "Vegetable soup and bread", "Milk"),
            H("2026-09-23", "Shepherd's pie", "Water"),
            H("2026-09-22", "Cheese sandwich, cucumber sticks", "Water"),
            H("2026-09-21", "Pasta with tomato sauce", "Milk"),
        ];
    }

    /// <summary>
    /// Meal rows carry only a day, food and drink; no Id or ChildId is set.
    /// </summary>
    internal static FoodDrinkRow H(string day, string? food, string? drink)
        => new() { Date = day, Food = food, Drink = drink };
}
