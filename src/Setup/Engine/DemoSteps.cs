/*
 * Builds the demonstration setup questionnaire as a list of step entries, each pairing a
 * ready-made demo view model with the same metadata (id, phase, order, rerunnable) that real steps
 * carry. Create constructs every page, then trims the list for rerun mode. The small helpers at
 * the bottom turn localization keys into text with Loc.T as the list is built, so option, door and
 * toggle text is fixed in whatever language is active when Create runs. Page titles and subtitles,
 * by contrast, are handed over as keys.
 */
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Setup.Engine;

/// <summary>
/// The demonstration questionnaire. Every page is a real screen with real selection and
/// navigation, but answering them writes nothing anywhere.
/// </summary>
internal static class DemoSteps
{
    /// <summary>
    /// The id given to the region page. It is public, so other code can match that page without
    /// repeating the literal.
    /// </summary>
    public const string SkippedInDemoId = "demo-region";

    /// <param name="mode">
    /// HOW the questionnaire is being used. <c>Rerun</c> keeps only the pages
    /// marked as rerunnable; every other mode gets the full set.
    /// </param>
    public static List<SetupStepEntry> Create(SetupWizardMode mode)
    {
        // Order numbers only rank entries within a phase: Device runs 0–30, Identity 0–20 and
        // Personalise 10–60, with the done page at 99 to sit last. Choice pages refuse to continue
        // until an option is selected, so most of them start with one preselected. On the language
        // page that is the first supported language (i == 0), and its tuple's second and third
        // items become title and caption. The text-size segments carry real scale factors with
        // index 1 (100%) as the default. The other segment lists pass 1 as a placeholder scale
        // because they scale nothing. The confirm page swaps the Continue label through
        // ContinueKey. The done page is Readonly, which hides the ticks and lets it continue with
        // nothing selected.
        var all = new List<SetupStepEntry>
        {
            // ---------- Device ----------
            Entry("demo-welcome", SetupPhase.Device, 0, false,
                new DemoDoorsStepViewModel(
                    "setup-engine.demo.welcome.title", "setup-engine.demo.welcome.subtitle", "HandWave", false, false,
                    Door("setup-engine.demo.welcome.a", "setup-engine.demo.welcome.a_caption", "Translate"),
                    Door("setup-engine.demo.welcome.b", "setup-engine.demo.welcome.b_caption", "ShieldAccountOutline"),
                    Door("setup-engine.demo.welcome.c", "setup-engine.demo.welcome.c_caption", "TuneVariant"))),

            Entry("demo-language", SetupPhase.Device, 10, true,
                new DemoChoiceStepViewModel(
                    "setup-engine.demo.language.title", "setup-engine.demo.language.subtitle", "Translate", true, 3, false, true,
                    Loc.Supported.Select((l, i) => new DemoOption(l.Item2, l.Item3, null, i == 0)).ToArray())),

            Entry("demo-accessibility", SetupPhase.Device, 20, true,
                new DemoSettingsStepViewModel(
                    "setup-engine.demo.a11y.title", "setup-engine.demo.a11y.subtitle", "FormatSize", true,
                    "setup-engine.demo.a11y.text_size",
                    [("90%", 0.9), ("100%", 1d), ("115%", 1.15), ("130%", 1.3), ("150%", 1.5)], 1,
                    "setup-engine.demo.a11y.preview",
                    Toggle("setup-engine.demo.a11y.motion", "setup-engine.demo.a11y.motion_caption"),
                    Toggle("setup-engine.demo.a11y.contrast", "setup-engine.demo.a11y.contrast_caption"))),

            Entry(SkippedInDemoId, SetupPhase.Device, 30, true,
                new DemoSettingsStepViewModel(
                    "setup-engine.demo.region.title", "setup-engine.demo.region.subtitle", "Earth", true,
                    "setup-engine.demo.region.date_format",
                    [("30/09/2026", 1), ("09/30/2026", 1), ("2026-09-30", 1)], 0,
                    "setup-engine.demo.region.preview",
                    Toggle("setup-engine.demo.region.clock", "setup-engine.demo.region.clock_caption", true),
                    Toggle("setup-engine.demo.region.monday", "setup-engine.demo.region.monday_caption", true))),

            // ---------- Identity ----------
            Entry("demo-signin", SetupPhase.Identity, 0, false,
                new DemoDoorsStepViewModel(
                    "setup-engine.demo.signin.title", "setup-engine.demo.signin.subtitle", "LoginVariant", true, true,
                    Door("setup-engine.demo.signin.staff", "setup-engine.demo.signin.staff_caption", "Google"),
                    Door("setup-engine.demo.signin.parent", "setup-engine.demo.signin.parent_caption", "EmailOutline"),
                    Door("setup-engine.demo.signin.code", "setup-engine.demo.signin.code_caption", "KeyVariant"))),

            Entry("demo-twofactor", SetupPhase.Identity, 10, true,
                new DemoSettingsStepViewModel(
                    "setup-engine.demo.mfa.title", "setup-engine.demo.mfa.subtitle", "ShieldKeyOutline", false,
                    "setup-engine.demo.mfa.method",
                    [(Loc.T("setup-engine.demo.mfa.app"), 1), (Loc.T("setup-engine.demo.mfa.sms"), 1), (Loc.T("setup-engine.demo.mfa.email"), 1)], 0, null)),

            Entry("demo-confirm", SetupPhase.Identity, 20, false,
                new DemoChoiceStepViewModel(
                    "setup-engine.demo.confirm.title", "setup-engine.demo.confirm.subtitle", "OfficeBuildingMarkerOutline", false, 2, false, false,
                    new DemoOption("Bluebell Playgroup", Loc.T("setup-engine.demo.confirm.brand"), "DomainSwitch", true),
                    new DemoOption("Orchard Suite", Loc.T("setup-engine.demo.confirm.location"), "MapMarkerOutline", true))
                { ContinueKey = "setup-engine.demo.confirm.yes" }),

            // ---------- Personalise ----------
            Entry("demo-modules", SetupPhase.Personalise, 10, true,
                new DemoChoiceStepViewModel(
                    "setup-engine.demo.modules.title", "setup-engine.demo.modules.subtitle", "ViewDashboardOutline", true, 3, true, false,
                    Option("setup-engine.demo.modules.children", "HumanChild", true),
                    Option("setup-engine.demo.modules.attendance", "CalendarCheckOutline", true),
                    Option("setup-engine.demo.modules.observations", "NotebookEditOutline", true),
                    Option("setup-engine.demo.modules.absences", "CalendarRemoveOutline", true),
                    Option("setup-engine.demo.modules.consents", "FileSignOutline"),
                    Option("setup-engine.demo.modules.policies", "BookOpenPageVariantOutline"))),

            Entry("demo-notifications", SetupPhase.Personalise, 20, true,
                new DemoSettingsStepViewModel(
                    "setup-engine.demo.notify.title", "setup-engine.demo.notify.subtitle", "BellOutline", true,
                    null, [], 0, null,
                    Toggle("setup-engine.demo.notify.desktop", "setup-engine.demo.notify.desktop_caption", true),
                    Toggle("setup-engine.demo.notify.previews", "setup-engine.demo.notify.previews_caption"),
                    Toggle("setup-engine.demo.notify.sounds", "setup-engine.demo.notify.sounds_caption", true))),

            Entry("demo-appearance", SetupPhase.Personalise, 30, true,
                new DemoChoiceStepViewModel(
                    "setup-engine.demo.appearance.title", "setup-engine.demo.appearance.subtitle", "PaletteOutline", true, 3, false, false,
                    Option("setup-engine.demo.appearance.system", "MonitorShimmer"),
                    Option("setup-engine.demo.appearance.light", "WhiteBalanceSunny"),
                    Option("setup-engine.demo.appearance.dark", "WeatherNight", true))),

            Entry("demo-files", SetupPhase.Personalise, 40, true,
                new DemoSettingsStepViewModel(
                    "setup-engine.demo.files.title", "setup-engine.demo.files.subtitle", "FolderOutline", true,
                    "setup-engine.demo.files.cache", [("250 MB", 1), ("1 GB", 1), ("2 GB", 1)], 1, null,
                    Toggle("setup-engine.demo.files.offline", "setup-engine.demo.files.offline_caption", true))),

            Entry("demo-privacy", SetupPhase.Personalise, 50, true,
                new DemoSettingsStepViewModel(
                    "setup-engine.demo.privacy.title", "setup-engine.demo.privacy.subtitle", "ShieldLockOutline", false, null, [], 0, null,
                    Toggle("setup-engine.demo.privacy.crash", "setup-engine.demo.privacy.crash_caption"),
                    Toggle("setup-engine.demo.privacy.usage", "setup-engine.demo.privacy.usage_caption"))),

            Entry("demo-computer", SetupPhase.Personalise, 60, true,
                new DemoSettingsStepViewModel(
                    "setup-engine.demo.computer.title", "setup-engine.demo.computer.subtitle", "MonitorDashboard", true,
                    "setup-engine.demo.computer.channel", [(Loc.T("setup-engine.demo.computer.stable"), 1), (Loc.T("setup-engine.demo.computer.early"), 1)], 0, null,
                    Toggle("setup-engine.demo.computer.login", "setup-engine.demo.computer.login_caption"),
                    Toggle("setup-engine.demo.computer.updates", "setup-engine.demo.computer.updates_caption", true))),

            Entry("demo-done", SetupPhase.Personalise, 99, false,
                new DemoChoiceStepViewModel(
                    "setup-engine.demo.done.title", "setup-engine.demo.done.subtitle", "CheckDecagramOutline", false, 2, false, false,
                    new DemoOption(Loc.T("setup-engine.demo.done.language"), "English (UK)", "Translate"),
                    new DemoOption(Loc.T("setup-engine.demo.done.account"), "Sam Carter · Bluebell Playgroup", "AccountCircleOutline"),
                    new DemoOption(Loc.T("setup-engine.demo.done.twofactor"), Loc.T("setup-engine.demo.mfa.app"), "ShieldKeyOutline"),
                    new DemoOption(Loc.T("setup-engine.demo.done.theme"), Loc.T("setup-engine.demo.appearance.dark"), "PaletteOutline"))
                { Readonly = true })
        };

        // Where keeps the original order. In rerun mode the 14 entries shrink to the 10 marked
        // rerunnable, dropping welcome, sign-in, confirm and done. Every other mode gets the same
        // list instance that was built above.
        return mode == SetupWizardMode.Rerun
            ? all.Where(e => e.Meta.Rerunnable).ToList()
            : all;
    }

    /// <summary>
    /// Builds the SetupStepAttribute in code rather than on a class, as WelcomeStepViewModel does
    /// with [SetupStep]. This lets one demo view model type back many pages with different ids,
    /// phases and orders.
    /// </summary>
    private static SetupStepEntry Entry(string id, SetupPhase phase, int order, bool rerunnable,
        ViewModels.ViewModelBase vm)
        => new(vm, new SetupStepAttribute(id) { Phase = phase, Order = order, Rerunnable = rerunnable });

    /// <summary>
    /// Resolves the title immediately and passes a null caption, so the resulting option view model
    /// reports HasCaption as false. Options start unselected unless told otherwise.
    /// </summary>
    private static DemoOption Option(string titleKey, string icon, bool selected = false)
        => new(Loc.T(titleKey), null, icon, selected);

    /// <summary>
    /// Both title and caption are resolved through Loc.T at this point. The icon name stays a
    /// string and is parsed to an icon kind later, with unknown names showing a fallback glyph.
    /// </summary>
    private static DemoDoor Door(string titleKey, string captionKey, string icon)
        => new(Loc.T(titleKey), Loc.T(captionKey), icon);

    /// <summary>
    /// Toggles default to off. Pages pass true where the demo should show a setting already
    /// enabled, such as desktop notifications or offline files.
    /// </summary>
    private static DemoToggle Toggle(string titleKey, string captionKey, bool on = false)
        => new(Loc.T(titleKey), Loc.T(captionKey), on);
}
