/*
 * Fills the editor view model with sample content chosen by the ABOUT_ME_EDITOR_DESIGN_STATE
 * environment variable, so each screen state can be viewed without a server. Apply runs in stages,
 * and each stage returns once its state is set. Whole-screen states stop before any rows exist.
 * Directory-only states load the sample rows but open no form. Form states open one child first,
 * and only the remaining states seed it with details.
 */
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor;

/// <summary>
/// Design-time data seam (IHA-019): pre-fills <see cref="AboutMeEditorViewModel"/> with
/// representative content (generic children, rooms and brands). Every failure STATE
/// (offline, empty, no brands, saved…) is reachable at design time too
/// (<c>ABOUT_ME_EDITOR_DESIGN_STATE</c>).
/// </summary>
internal static class AboutMeEditorDesign
{
    public static void Apply(AboutMeEditorViewModel vm)
    {
        // An unset variable means "edit". Matching is exact and case-sensitive, so an unknown
        // value falls through every check and ends in the default branch, the same as "edit".
        var state = Environment.GetEnvironmentVariable("ABOUT_ME_EDITOR_DESIGN_STATE") ?? "edit";
        switch (state)
        {
            case "loading":
                vm.IsLoading = true;
                return;
            case "locked":
                vm.IsLocked = true;
                return;
            case "error":
                vm.ErrorMessage = Loc.T("about-me-editor.design.offline");
                return;
            case "empty":
                vm.IsEmpty = true;
                return;
            // Sets both flags, so the no-brand screen is shown through the empty state.
            case "nobrand":
                vm.NoBrand = true;
                vm.IsEmpty = true;
                return;
        }

        // Design rooms and brands — generic names.
        var locations = new Dictionary<string, string> { ["l1"] = "Willow Room", ["l2"] = "Oak Room", ["l3"] = "Acorn Room" };
        var brands = new Dictionary<string, string> { ["b1"] = "Meadowbank Nursery", ["b2"] = "Riverside Pre-School" };
        // Each Kids entry yields a directory row and a HasDetails answer, and rooms and brands are
        // matched by the l and b ids. Of the 16 entries, only c16 is inactive, and c03, c05, c08,
        // c11 and c15 are the active ones without details.
        vm.DesignLoad(
            Kids.Select(k => new AboutMeChildRow(k.Id, k.Name, k.Active ? "active" : "inactive", k.Brand, k.Loc)),
            Kids.ToDictionary(k => k.Id, k => k.Details),
            locations, brands);
        if (state == "stale")
            vm.StaleNote = Loc.T("about-me-editor.stale.cached", Loc.T("about-me-editor.design.offline"), "30/09/2026 09:14");

        // Both states stop here, with a directory and no open form.
        if (state is "none" or "stale") return;
        if (state == "needs")
        {
            vm.NeedsDetailsOnly = true;
            // c03 has no details in Kids, so it passes the NeedsDetailsOnly filter. Setting
            // Allergies after the bare Seed leaves the form holding an edit.
            var n = vm.DesignOpen("c03");
            n.Seed(new HubChild { Id = "c03", DisplayName = "Freddie Clarke" });
            n.Allergies = "Eggs — hives within minutes. Antihistamine in the medicine box.";
            return;
        }

        var form = vm.DesignOpen("c01");
        switch (state)
        {
            // Both detail states return before Seed, so the form holds no child values.
            case "detail-loading":
                form.IsLoading = true;
                return;
            case "detail-error":
                form.LoadError = Loc.T("about-me-editor.design.not_found");
                return;
        }

        form.Seed(Isla());
        switch (state)
        {
            case "clean":
                form.SavedAt = new DateTimeOffset(2026, 9, 30, 10, 24, 0, TimeSpan.FromHours(1));
                break;
            case "invalid":
                form.EmergencyPhone = "07700 900 482 (mum)";
                // These indexes assume DayOptions has at least 32 entries and MonthOptions at
                // least 3; shorter lists would throw here.
                form.SelectedDay = form.DayOptions[31];
                form.SelectedMonth = form.MonthOptions[2];
                form.SaveError = Loc.T("about-me-editor.design.save_error");
                break;
            case "restored":
                form.RestoredDraft = true;
                form.Medication = "Salbutamol inhaler (blue), 2 puffs when wheezy. Kept in the Willow Room medicine box.\nSpacer is in her bag.";
                break;
            // Changing Medication after Seed makes the form differ from its seeded values.
            default:
                form.Medication = "Salbutamol inhaler (blue), 2 puffs when wheezy. Kept in the Willow Room medicine box.\nSpacer is in her bag.";
                break;
        }
    }

    private static HubChild Isla() => new()
    {
        Id = "c01",
        DisplayName = "Isla Morgan",
        Allergies = "Peanuts and tree nuts (severe). Auto-injector in the red bag on the Willow Room peg.",
        Medication = "Salbutamol inhaler (blue), 2 puffs when wheezy.",
        Diagnosis = "Mild asthma.",
        Likes = "Dinosaurs, the sand tray, being first in the line, songs with actions.",
        DislikesTriggers = "Hand dryers and sudden loud noises — give her a heads-up and a quiet corner. Doesn't like her hands being messy.",
        EmergencyContactName = "Grace Morgan (mum)",
        EmergencyContactPhone = "07700 900482",
        BirthDay = 14,
        BirthMonth = 3,
    };

    /// <summary>
    /// Details is the only source of each row's HasDetails value, and Loc must match a key in the
    /// rooms map.
    /// </summary>
    private static readonly (string Id, string Name, string Loc, string Brand, bool Active, bool Details)[] Kids =
    {
        ("c01", "Isla Morgan", "l1", "b1", true, true), ("c02", "Oliver Khan", "l1", "b1", true, true),
        ("c03", "Freddie Clarke", "l2", "b1", true, false), ("c04", "Amara Okafor", "l1", "b1", true, true),
        ("c05", "Noah Patel", "l3", "b2", true, false), ("c06", "Poppy Evans", "l2", "b1", true, true),
        ("c07", "Leo Walsh", "l3", "b2", true, true), ("c08", "Maya Hughes", "l1", "b1", true, false),
        ("c09", "Theo Bennett", "l2", "b1", true, true), ("c10", "Zara Ahmed", "l3", "b2", true, true),
        ("c11", "Harry Price", "l1", "b1", true, false), ("c12", "Ruby Collins", "l2", "b1", true, true),
        ("c13", "Arlo Murphy", "l3", "b2", true, true), ("c14", "Evie Shaw", "l1", "b1", true, true),
        ("c15", "Jude Fraser", "l2", "b1", true, false), ("c16", "Sienna Lloyd", "l1", "b1", false, false),
    };
}
