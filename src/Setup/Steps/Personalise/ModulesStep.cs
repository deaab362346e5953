using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using Material.Icons;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

/// <summary>
/// Lets the user pick which screen launches after setup - and, just as helpfully, shows
/// them everything ZalvoVo can do with the role and brand they hold.
///
/// The list is not hard-coded: it is read from <see cref="FeatureCatalog"/>, the same
/// registry that builds the sidebar. A role that ships tomorrow with twelve new features
/// shows up here, translated, with no change to this file.
/// </summary>
[SetupStep("personalise.sidebar", Phase = SetupPhase.Personalise, Order = 0)]
public sealed partial class ModulesStepViewModel : PersonaliseStepBase
{
    public override string TitleKey => "setup-personalise.modules.rail";

    /// <summary>What the user can reach, grouped exactly as the sidebar is grouped.</summary>
    public ObservableCollection<ModuleSection> Sections { get; } = [];

    /// <summary>One flat list of the same modules, for the radio set below.</summary>
    public ObservableCollection<ModuleItem> StartOptions { get; } = [];

    [ObservableProperty] private ModuleItem? _startPage;
    [ObservableProperty] private bool _isEmpty;

    /// <summary>Who they are signed in as. Readable before any of the rest of the step.</summary>
    public ObservableCollection<IdentityPill> Identity { get; } = [];

    [ObservableProperty] private string _countText = "";

    public ModulesStepViewModel() => Build(FromCatalog());

    public override Task OnEnterAsync()
    {
        // The summary carousel writes LastNamespace / LastBrand / LastLocation while this
        // step is showing - re-read the session so the list reflects what is on screen now.
        if (!DesignMode) Build(FromCatalog());
        return Task.CompletedTask;
    }

    public override Task<bool> OnLeavingAsync()
    {
        // Design-time previews must not write the user's settings.
        if (DesignMode) return Task.FromResult(true);
        // Only a real selection is written; with none, the stored LastPage is kept. Leaving is
        // never blocked.
        if (StartPage is { } chosen) { Svc.Settings.LastPage = chosen.Key; SaveSettings(); }
        return Task.FromResult(true);
    }

    private static IEnumerable<ModuleItem> FromCatalog()
    {
        // With no session the list is empty, so IsEmpty becomes true and Identity stays empty.
        if (Svc.Auth == null) return [];
        return FeatureCatalog.VisibleTo(Svc.Auth)
                             .Select(f => new ModuleItem(f.Meta.Key, Loc.T(f.Meta.TitleKey), f.Meta.Icon, f.Meta.Section));
    }

    private void Build(IEnumerable<ModuleItem> visible)
    {
        // Materialised once so sections, start options and the count all come from the same
        // snapshot of the catalog.
        var items = visible.ToList();

        // Build runs on every entry, so each collection is cleared before it is refilled to avoid
        // duplicates.
        Sections.Clear();
        // Sections follow the numeric order of NavSection, not their translated titles.
        foreach (var group in items.GroupBy(i => i.Section).OrderBy(g => g.Key))
        {
            // Headings are the same keys the sidebar uses, so a section is never translated
            // two different ways.
            var slug = group.Key.ToString().ToLowerInvariant();
            Sections.Add(new ModuleSection(Loc.T("nav.section." + slug),
                Loc.T("setup-personalise.modules.section." + slug), group.ToList()));
        }

        StartOptions.Clear();
        foreach (var item in items) StartOptions.Add(item);

        // Keep a sensible choice selected: what they last used, if it is still available,
        // otherwise the first thing their role gives them.
        var wanted = Svc.Settings.LastPage;
        // Matched case-insensitively, so a saved "Home" still selects "home". If the saved page is
        // gone, the first option is picked; with no options StartPage ends up null.
        StartPage = StartOptions.FirstOrDefault(i =>
                        string.Equals(i.Key, wanted, StringComparison.OrdinalIgnoreCase))
                    ?? StartOptions.FirstOrDefault();

        // Singular gets its own key; zero goes through the plural form with 0.
        CountText = items.Count == 1 ? Loc.T("setup-personalise.modules.count_one")
                                     : Loc.T("setup-personalise.modules.count", items.Count);
        IsEmpty = items.Count == 0;
        BuildIdentity();
    }

    /// <summary>
    /// Rebuilt on every <see cref="OnEnterAsync"/> because the summary carousel writes the
    /// scoping keys (namespace / brand / location) while this step is showing - the same
    /// session being re-read is what <see cref="Build"/> does for the module list.
    /// </summary>
    private void BuildIdentity()
    {
        Identity.Clear();
        var auth = Svc.Auth;
        if (auth == null) return;

        var user = auth.Profile;
        // Strong marks the person's own name apart from the role, brand and location pills.
        if (user != null) Identity.Add(new IdentityPill(user.DisplayName, MaterialIconKind.Account, Strong: true));

        // A terminal session is a service identity, not a person - saying "Office 12's Hub"
        // as if it were somebody named Office 12 would be actively misleading.
        foreach (var role in auth.Roles.Where(r => !string.Equals(r, "terminal", StringComparison.OrdinalIgnoreCase)))
            Identity.Add(new IdentityPill(RoleLabel(role), MaterialIconKind.Shield));

        // Blank brand or location names add no pill.
        if (auth.Brand?.Name is { Length: > 0 } brand) Identity.Add(new IdentityPill(brand, MaterialIconKind.OfficeBuildingOutline));
        if (auth.Location?.DisplayName is { Length: > 0 } location) Identity.Add(new IdentityPill(location, MaterialIconKind.MapMarkerOutline));
    }

    private static string RoleLabel(string role)
    {
        var key = "role." + role.ToLowerInvariant();
        var labelled = Loc.T(key);
        // Loc.T is taken to hand back the key itself when no translation exists, so an
        // untranslated role shows capitalised instead of as a raw key, e.g. "hr" becomes "Hr". The
        // length check keeps role[0] from throwing on an empty role.
        return labelled == key && role.Length > 0 ? char.ToUpperInvariant(role[0]) + role[1..] : labelled;
    }

    private static readonly (string Key, string Title, string Icon, NavSection Section, string[] Roles)[] DesignCatalog =
    [
        ("home", "Home", "HomeOutline", NavSection.Overview, []),
        ("children", "Children", "AccountChildOutline", NavSection.Children, ["admin", "support", "staff"]),
        ("attendance", "Attendance", "CalendarCheckOutline", NavSection.Children, ["admin", "support", "staff"]),
        ("observations", "Observations", "NotebookOutline", NavSection.Children, ["admin", "support", "staff"]),
        ("my-children", "My children", "HumanMaleChild", NavSection.Children, ["parent", "external"]),
        ("people", "People", "AccountGroupOutline", NavSection.People, ["admin", "support", "hr"]),
        ("consent", "Consent forms", "FileDocumentEditOutline", NavSection.Communication, ["admin","support","staff","parent","external"]),
        ("support", "Support", "Lifebuoy", NavSection.Communication, []),
        ("absence", "Absence", "CalendarRemoveOutline", NavSection.Operations, ["admin","support","hr","staff","parent"]),
        ("pay", "Pay", "CurrencyGbp", NavSection.Operations, ["admin","support","hr","staff"]),
        ("policies", "Policies", "BookOpenPageVariantOutline", NavSection.Operations, ["admin","support","hr","staff","parent"]),
        ("reports", "Reports", "ChartBoxOutline", NavSection.Operations, ["admin","support","hr"]),
        ("brands", "Brands & locations", "Domain", NavSection.Admin,["admin","support"]),
        ("support-inbox", "Support inbox", "InboxArrowDownOutline", NavSection.Admin, ["admin", "support"]),
        ("profile", "Your profile", "AccountCircleOutline", NavSection.Account, []),
        ("settings", "Settings", "CogOutline", NavSection.Account, []),
    ];

    /// <summary>Design time - lists what the signed-in role would see under DesignCatalog.</summary>
    public override void ApplyDesignData()
    {
        // Only the first role is previewed; with no roles the preview falls back to "admin".
        // Lower-cased to match the catalog's role names.
        var role = Svc.Auth.Roles.FirstOrDefault()?.ToLowerInvariant() ?? "admin";
        // An entry with no roles is visible to every role, like home, support, profile and
        // settings.
        Build(DesignCatalog
            .Where(d => d.Roles.Contains(role) || d.Roles.Length == 0)
            .Select(d => new ModuleItem(d.Key, d.Title, d.Icon, d.Section)));
        // Overrides the LastPage-based choice from Build so the preview always starts on the first
        // item.
        StartPage = StartOptions.FirstOrDefault();
    }
}

public sealed class ModuleItem
{
    public ModuleItem(string key, string title, string icon, NavSection section)
    {
        Key = key;
        Title = title;
        Section = section;
        // Enum.TryParse is case-sensitive here; an unknown icon name falls back to CubeOutline
        // instead of throwing.
        Icon = Enum.TryParse(icon, out MaterialIconKind kind) ? kind : MaterialIconKind.CubeOutline;
    }

    public string Key { get; }
    public string Title { get; }
    public NavSection Section { get; }
    public MaterialIconKind Icon { get; }
}

public sealed class ModuleSection
{
    public ModuleSection(string title, string description, IReadOnlyList<ModuleItem> items)
    {
        Title = title;
        Description = description;
        Items = items;
    }

    public string Title { get; }
    public string Description { get; }
    public IReadOnlyList<ModuleItem> Items { get; }
}

/// <summary>
/// What ZalvoVo knows about the signed-in user. Plain wording, because a new admin
/// - the person most likely to be standing in this step - is not the audience for raw
/// identity strings.
/// </summary>
public sealed class IdentityPill
{
    public IdentityPill(string text, MaterialIconKind icon, bool Strong = false)
    {
        Text = text;
        Icon = icon;
        this.Strong = Strong;
    }

    public string Text { get; }
    public MaterialIconKind Icon { get; }
    public bool Strong { get; }
}
