/*
 * Drives the admin pages' view models against the shared Harness backend and its Store, checking
 * both what each page shows and which rows the store ends up holding. Each test first signs in
 * with a role, through Harness.SignInAsync or AsAsync (which also returns a FakeShell that records
 * opened pages and toasts). It then builds a page and awaits its first load through Loaded. All
 * tests share one store, so names are made with Unique and rows inserted directly are removed
 * again, leaving the seeded rows behind the constant ids for the other tests. Effects that finish
 * after a command returns, such as image fetches and per-row saves, are awaited with
 * Harness.WaitUntil. The last test mounts every page in a window and fails if any binding error
 * was logged.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Features.Admin.Brands;
using ZalvoVo.Desktop.Features.Admin.Locations;
using ZalvoVo.Desktop.Features.Admin.Settings;
using ZalvoVo.Desktop.Features.Admin.SignInDomains;
using ZalvoVo.Desktop.Features.Admin.TermDates;
using ZalvoVo.Desktop.Features.Admin.Terminals;
using ZalvoVo.Desktop.Features.Admin.Visitors;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

public class AdminTests
{
    /// <summary>
    /// Ids of seeded rows the tests rely on: Brand1's group lists the location named Oak Lane,
    /// which has the FrontDoor terminal, and Brand2 is a second seeded brand.
    /// </summary>
    private const string Brand1 = "10000000-0000-4000-8000-000000000001";
    private const string Brand2 = "10000000-0000-4000-8000-000000000002";
    private const string OakLane = "20000000-0000-4000-8000-000000000001";
    private const string FrontDoor = "a1000000-0000-4000-8000-000000000001";

    /// <summary>A 4×4 PNG, as a picked logo file.</summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR42mOwb2uDIwbiOAAVwhSxFNpptQAAAABJRU5ErkJggg==");

    /// <summary>
    /// The harness backend's store, read and written directly to set up rows and to check what the
    /// pages saved.
    /// </summary>
    private static Store Store => Harness.Backend.Store;

    /// <summary>
    /// Signs in with the role and returns the fake shell; later asserts read its Opened and Toasts
    /// lists.
    /// </summary>
    private static Task<Harness.FakeShell> AsAsync(string role) => Harness.SignInWithFakeShellAsync(role);

    /// <summary>
    /// Returns the same page once its load has finished, so a test can construct and load a page in
    /// one expression.
    /// </summary>
    private static async Task<T> Loaded<T>(T page) where T : PageViewModel
    {
        await page.EnsureLoadedAsync();
        return page;
    }

    /// <summary>
    /// Appends the first six of the 32 hex digits a new GUID gives in "N" format, as in "Willow
    /// 3fa9c1", so repeated runs against the same store don't clash on names.
    /// </summary>
    private static string Unique(string name) => $"{name} {Guid.NewGuid().ToString("N")[..6]}";

    // ----- 1. the hub ------------------------------------------------------------------------

    [AvaloniaFact]
    public async Task Hub_filters_its_cards_and_opens_a_page()
    {
        await Harness.SignInAsync("admin");
        var shell = new ShellViewModel();
        // GoTo may change the page after it returns, so the test waits for CurrentPage before
        // casting it.
        shell.GoTo("admin");
        await Harness.WaitUntil(() => shell.CurrentPage is AdminSettingsViewModel);
        var hub = (AdminSettingsViewModel)shell.CurrentPage!;
        await hub.EnsureLoadedAsync();

        var links = hub.Groups.SelectMany(g => g.Items).ToList();
        // For the admin role, both of these links must show as available.
        Assert.True(links.Single(l => l.FeatureKey == "admin-terminals").IsAvailable);
        Assert.True(links.Single(l => l.FeatureKey == "support-inbox").IsAvailable);

        // Filter rebuilds Groups in place: "domains" leaves exactly one link, and a filter that
        // matches nothing sets NoMatches.
        hub.Filter = "domains";
        var only = Assert.Single(hub.Groups.SelectMany(g => g.Items));
        Assert.Equal("admin-signin-domains", only.FeatureKey);
        hub.Filter = "zzzz";
        Assert.True(hub.NoMatches);

        hub.Filter = "brands";
        // Opening a page from the hub goes through the shell, which puts the hub in its history,
        // so CanGoBack turns true.
        hub.Groups.SelectMany(g => g.Items).Single(l => l.FeatureKey == "admin-brands").OpenCommand.Execute(null);
        Assert.IsType<AdminBrandsViewModel>(shell.CurrentPage);
        Assert.True(shell.CanGoBack);
    }

    // ----- 2. brands -------------------------------------------------------------------------

    /// <summary>What the logo picker hands the page (the dialog itself can't run headless).</summary>
    private static void PickLogo(AdminBrandsViewModel vm, byte[] bytes, string name, string mime)
    {
        // The private fields are set by reflection, so their names must match
        // AdminBrandsViewModel's fields, or GetField returns null and the ! throws. NewLogoName is
        // then set through its public property.
        var t = typeof(AdminBrandsViewModel);
        t.GetField("_newLogoBytes", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(vm, bytes);
        t.GetField("_newLogoMime", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(vm, mime);
        vm.NewLogoName = name;
    }

    [AvaloniaFact]
    public async Task Brands_create_with_a_logo_edit_and_delete()
    {
        await AsAsync("admin");
        var vm = await Loaded(new AdminBrandsViewModel());
        Assert.Contains(vm.Brands, b => b.Name == "Little Acorns");

        var name = Unique("Willow");
        // NewBrandCommand starts a new brand in the editor; the name, swatch and logo are filled
        // in, and SaveCommand stores it.
        vm.NewBrandCommand.Execute(null);
        vm.EditName = name;
        vm.PickSwatchCommand.Execute("#4E8A3E");
        PickLogo(vm, Png, "logo.png", "image/png");
        await vm.SaveCommand.ExecuteAsync(null);

        // After saving, the new row is both listed in Brands and selected, and the swatch's hex
        // text reaches ColourText unchanged.
        var row = Assert.Single(vm.Brands, b => b.Name == name);
        Assert.Same(row, vm.Selected);
        Assert.Equal("#4E8A3E", row.ColourText);
        // HasLogo only turns true after Save has returned, so the test waits for it instead of
        // asserting it at once.
        await Harness.WaitUntil(() => row.HasLogo);     // fetched from the stand-in's storage

        vm.EditName = name + " Park";
        // Saving again with an SVG changes the stored logo_url to end in .svg, and the brand is
        // renamed in the same save.
        PickLogo(vm, "<svg xmlns='http://www.w3.org/2000/svg'/>"u8.ToArray(), "logo.svg", "image/svg+xml");
        await vm.SaveCommand.ExecuteAsync(null);
        var saved = Store.Find("brands", "id", row.Id)!;
        Assert.Equal(name + " Park", Store.Text(saved["name"]));
        Assert.EndsWith(".svg", Store.Text(saved["logo_url"]));

        // Removing the logo and saving leaves logo_url null in the stored row.
        vm.RemoveLogoActionCommand.Execute(null);
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Null(Store.Text(Store.Find("brands", "id", row.Id)!["logo_url"]));

        // Deleting removes both the store row and the entry in Brands.
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.Null(Store.Find("brands", "id", row.Id));
        Assert.DoesNotContain(vm.Brands, b => b.Id == row.Id);
    }

    [AvaloniaFact]
    public async Task Brand_in_use_is_deleted_only_when_forced_and_terminals_block_it()
    {
        var ui = await AsAsync("admin");
        // The brand is inserted straight into the store with one active location, so the page
        // loads it already in use.
        var id = Store.Insert("brands", new JsonObject { ["name"] = Unique("Maple"), ["background_colour"] = "#3f8686" })["id"]!.ToString();
        var place = Store.Insert("locations", new JsonObject { ["brand_id"] = id, ["name"] = "1 Maple Way", ["active"] = true });
        var vm = await Loaded(new AdminBrandsViewModel());

        vm.Select(vm.Brands.Single(b => b.Id == id));
        // The first delete of a brand that has locations deletes nothing. It fills InUse instead,
        // here with the location count as the text "1".
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.True(vm.HasInUse);
        Assert.Equal("1", vm.InUse!.Locations);
        Assert.False(vm.ForceDeleteCommand.CanExecute(null));   // the box must be ticked first
        vm.ForceAcknowledged = true;
        // Once the acknowledgement is ticked, the forced delete removes the brand and its location
        // together.
        await vm.ForceDeleteCommand.ExecuteAsync(null);
        Assert.Null(Store.Find("brands", "id", id));
        Assert.Null(Store.Find("locations", "id", Store.Text(place["id"])));

        // Brand1 has a terminal, so its delete sets HasTerminalBlock instead of the in-use prompt,
        // and the brand stays stored.
        vm.Select(vm.Brands.Single(b => b.Id == Brand1));   // Oak Lane's front door tablet
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.True(vm.HasTerminalBlock);
        Assert.False(vm.HasInUse);
        Assert.NotNull(Store.Find("brands", "id", Brand1));
    }

    // ----- 3. locations ----------------------------------------------------------------------

    [AvaloniaFact]
    public async Task Locations_grouped_by_brand_created_edited_and_deleted()
    {
        await AsAsync("admin");
        var vm = await Loaded(new AdminLocationsViewModel());
        // Groups pairs each brand with the rows of its locations.
        Assert.Contains(vm.Groups, g => g.Brand.Id == Brand1 && g.Rows.Any(r => r.Name == "Oak Lane"));

        // Choosing a brand option narrows Groups to that brand and makes it the brand a new
        // location starts with.
        vm.SelectedBrand = vm.BrandOptions.Single(o => o.Brand?.Id == Brand2);
        Assert.All(vm.Groups, g => Assert.Equal(Brand2, g.Brand.Id));
        vm.StartCreateCommand.Execute(null);
        Assert.Equal(Brand2, vm.NewBrand!.Brand!.Id);
        var street = Unique("Birch Road");
        vm.NewNumber = "7";
        vm.NewStreet = street;
        // Number and street are joined with a space into the name, "7 " + street. After creation,
        // the new row is selected and open for editing.
        await vm.CreateCommand.ExecuteAsync(null);
        var row = vm.Selected!;
        Assert.Equal("7 " + street, row.Name);
        Assert.True(vm.IsEditing);

        // Changing the number to 9 renames the row to "9 " + street, and clearing EditActive marks
        // it inactive.
        vm.EditNumber = "9";
        vm.EditActive = false;
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal("9 " + street, vm.Selected!.Name);
        Assert.True(vm.Selected.IsInactive);

        // The unique street leaves exactly one row. Deleting that row leaves nothing to match, so
        // NoMatches turns true.
        vm.Query = street;
        Assert.Single(vm.Groups.SelectMany(g => g.Rows));
        Assert.True(vm.DeleteCommand.CanExecute(null));
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.Null(Store.Find("locations", "id", row.Id));
        Assert.True(vm.NoMatches);
    }

    [AvaloniaFact]
    public async Task Location_in_use_asks_again_before_a_forced_delete_and_terminals_stop_it()
    {
        var ui = await AsAsync("admin");
        // A child row points at the new location, which puts the location in use.
        var place = Store.Insert("locations", new JsonObject { ["brand_id"] = Brand2, ["name"] = Unique("Quay"), ["active"] = true });
        var placeId = Store.Text(place["id"])!;
        var child = Store.Insert("children", new JsonObject { ["brand_id"] = Brand2, ["location_id"] = placeId, ["display_name"] = "Test Child" });
        var vm = await Loaded(new AdminLocationsViewModel());

        vm.OpenCommand.Execute(vm.Groups.SelectMany(g => g.Rows).Single(r => r.Id == placeId));
        await vm.DeleteCommand.ExecuteAsync(null);   // both dialogs answered yes
        Assert.Null(Store.Find("locations", "id", placeId));
        // The child survives the forced delete with its location_id cleared, and the test then
        // deletes the child itself.
        Assert.Null(Store.Text(Store.Find("children", "id", Store.Text(child["id"]))!["location_id"]));
        Store.Delete("children", c => Store.Text(c["id"]) == Store.Text(child["id"]));

        // Oak Lane has a terminal, so its delete stops with a PanelError that mentions terminals,
        // and the location stays.
        vm.OpenCommand.Execute(vm.Groups.SelectMany(g => g.Rows).Single(r => r.Id == OakLane));
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.Contains("terminal", vm.PanelError);
        Assert.NotNull(Store.Find("locations", "id", OakLane));
    }

    // ----- 4. term dates ---------------------------------------------------------------------

    [AvaloniaFact]
    public async Task Term_dates_add_edit_and_delete_a_term()
    {
        await AsAsync("admin");
        // A stored term still missing its end date: Add opens the editor, with the start left open.
        var open = Store.Insert("term_dates", new JsonObject
            { ["academic_year"] = 2032, ["term_name"] = Unique("Spring"), ["start_date"] = "2033-01-05" });
        var vm = await Loaded(new TermDatesPageViewModel());
        // Years holds both the seeded 2026 year and 2032, the year of the term inserted above.
        Assert.Contains(vm.Years, y => y.Year == 2026);
        Assert.NotEmpty(vm.PlannerTerms);
        vm.SelectedYear = vm.Years.First(y => y.Year == 2032);
        vm.AddTermCommand.Execute(null);
        Assert.True(vm.IsEditing);
        Assert.Null(vm.EditStart);
        // The open term is removed straight away, so later saves in this and other tests don't
        // overlap it.
        Store.Delete("term_dates", r => Store.Text(r["id"]) == Store.Text(open["id"]));

        var name = Unique("Autumn");
        vm.AddTermCommand.Execute(null);
        vm.EditName = name;
        vm.EditStart = new DateTime(2031, 9, 3);
        vm.EditEnd = new DateTime(2031, 12, 19);
        vm.EditHalfStart = new DateTime(2031, 10, 27);
        vm.EditHalfEnd = new DateTime(2031, 10, 31);
        // The PdDay falls on the term's start day, so it lies within the term and is saved with
        // it.
        vm.NewPdDay = new DateTime(2031, 9, 3);
        vm.AddPdDayCommand.Execute(null);
        await vm.SaveCommand.ExecuteAsync(null);

        Assert.Null(vm.EditError);
        // Saving selects the saved term and moves SelectedYear to the year that term belongs to,
        // 2031 here.
        Assert.Equal(2031, vm.SelectedYear!.Year);
        var term = vm.SelectedTerm!;
        Assert.Equal(name, term.Name);
        Assert.True(term.HasHalfTerm);
        Assert.Single(term.PdDays);

        // EditTermCommand loads the selected term into the editor, so only the end date needs
        // changing; the saved End comes back as a DateOnly.
        vm.EditTermCommand.Execute(null);
        vm.EditEnd = new DateTime(2031, 12, 12);
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal(new DateOnly(2031, 12, 12), vm.SelectedTerm!.End);

        await vm.DeleteTermCommand.ExecuteAsync(null);
        Assert.Null(Store.Find("term_dates", "id", term.Id));
    }

    [AvaloniaFact]
    public async Task Term_date_checks_refuse_bad_dates_and_staff_only_read()
    {
        await AsAsync("admin");
        var vm = await Loaded(new TermDatesPageViewModel());
        // The row count taken before the refused saves shows that none of them wrote to the store.
        var before = Store.All("term_dates").Count;
        vm.AddTermCommand.Execute(null);
        vm.EditName = "Check";
        // Try sets all four dates, clearing the half-term ones to null when they are not given,
        // saves, and returns the editor's error text.
        async Task<string?> Try(DateTime s, DateTime e, DateTime? hs = null, DateTime? he = null)
        {
            vm.EditStart = s; vm.EditEnd = e; vm.EditHalfStart = hs; vm.EditHalfEnd = he;
            await vm.SaveCommand.ExecuteAsync(null);
            return vm.EditError;
        }
        // Each case trips one check, seen by a word in EditError: the end before the start, a half
        // term outside the term, only one half-term date, and dates that overlap a stored term.
        Assert.Contains("before", await Try(new(2032, 9, 10), new(2032, 9, 1)));
        Assert.Contains("inside", await Try(new(2032, 9, 1), new(2032, 12, 1), new(2032, 8, 20), new(2032, 8, 25)));
        Assert.Contains("both", await Try(new(2032, 9, 1), new(2032, 12, 1), new(2032, 10, 1)));
        Assert.Contains("overlap", await Try(new(2026, 10, 1), new(2026, 11, 1)));   // the seeded autumn 2026
        // This PdDay lies after the term's end, so the next save fails with "outside" even though
        // the term's own dates are valid.
        vm.NewPdDay = new DateTime(2033, 1, 1);
        vm.AddPdDayCommand.Execute(null);
        Assert.Contains("outside", await Try(new(2032, 9, 1), new(2032, 12, 1)));
        Assert.Equal(before, Store.All("term_dates").Count);

        // Signed in as staff, the page is read-only: terms still load, but Add doesn't open the
        // editor.
        await AsAsync("staff");
        var ro = await Loaded(new TermDatesPageViewModel());
        Assert.True(ro.IsReadOnly);
        Assert.NotEmpty(ro.Terms);
        ro.AddTermCommand.Execute(null);
        Assert.False(ro.IsEditing);
    }

    // ----- 5. sign-in domains ----------------------------------------------------------------

    [AvaloniaFact]
    public async Task Sign_in_domains_list_add_and_remove()
    {
        await AsAsync("support");
        var vm = await Loaded(new SignInDomainsViewModel());
        // For the support role, the seeded domain is listed and marked IsYours.
        Assert.Contains(vm.Domains, d => d.Domain == "nursery.test" && d.IsYours);

        var domain = $"school-{Guid.NewGuid().ToString("N")[..6]}.example";
        // The input is a mixed-case email address. The domain that ends up listed equals the
        // lowercase generated domain, so Add keeps only the part after @, in lowercase.
        vm.NewDomain = "Someone@" + domain.ToUpperInvariant();
        await vm.AddCommand.ExecuteAsync(null);
        Assert.Null(vm.AddError);
        Assert.Contains(vm.Domains, d => d.Domain == domain);

        // This domain is refused, and the refusal shows up as a non-null AddError.
        vm.NewDomain = "gmail.com";
        await vm.AddCommand.ExecuteAsync(null);
        Assert.NotNull(vm.AddError);

        // RemoveCommand takes the row as its parameter and removes it from both the list and the
        // allowed_staff_domains table.
        await vm.RemoveCommand.ExecuteAsync(vm.Domains.Single(d => d.Domain == domain));
        Assert.DoesNotContain(vm.Domains, d => d.Domain == domain);
        Assert.Null(Store.Find("allowed_staff_domains", "domain", domain));
    }

    // ----- 6. terminals ----------------------------------------------------------------------

    [AvaloniaFact]
    public async Task Terminals_show_health_toggle_features_and_send_a_broadcast()
    {
        var ui = await AsAsync("admin");
        var vm = await Loaded(new AdminTerminalsViewModel());
        // The seeded FrontDoor terminal reports as online with a battery, while the other seeded
        // terminal whose name begins with Riverside reports as offline.
        var door = vm.Terminals.Single(t => t.Id == FrontDoor);
        Assert.True(door.IsOnline);
        Assert.Equal("3.7 (34)", door.VersionLabel);
        Assert.True(door.HasBattery);
        Assert.True(vm.Terminals.Single(t => t.Id != FrontDoor && t.Name.StartsWith("Riverside")).IsOffline);
        // SiteLabel joins the brand name and the location name with a space.
        Assert.Equal("Little Acorns Oak Lane", door.SiteLabel);

        var tts = door.Features.Single(f => f.Key == "tts");
        var wasOn = tts.IsOn;
        // Flipping a switch saves at once; the test waits for the terminal's IsSaving to clear
        // before reading FeatureMap and the store.
        tts.IsOn = !wasOn;
        await Harness.WaitUntil(() => !door.IsSaving);
        Assert.Equal(!wasOn, door.FeatureMap["tts"]);
        var stored = (JsonObject)Store.Find("terminals", "id", FrontDoor)!["features"]!;
        Assert.Equal(!wasOn, (bool)stored["tts"]!);
        Assert.True((bool)stored["ratio"]!);   // the other keys are written back as the server had them

        // With a site as the target, the broadcast stores the chosen site as location_id, and
        // Minutes15 stores minutes as 15.
        vm.ComposeCommand.Execute(null);
        vm.TargetSite = true;
        vm.TargetSiteChoice = vm.Sites.Single(s => s.Id == OakLane);
        var message = Unique("Fire drill at 11");
        vm.Message = message;
        vm.Minutes15 = true;
        await vm.SendCommand.ExecuteAsync(null);
        // A successful send clears Message to an empty string.
        Assert.Equal("", vm.Message);
        var sent = Assert.Single(Store.Where("terminal_broadcasts", b => Store.Text(b["message"]) == message));
        Assert.Equal(OakLane, Store.Text(sent["location_id"]));
        Assert.Equal("15", Store.Text(sent["minutes"]));

        // Adding a terminal opens the "add-terminal" page through the shell, which shows up in
        // ui.Opened.
        vm.AddTerminalCommand.Execute(null);
        Assert.Contains(ui.Opened, o => o.Key == "add-terminal");
    }

    [AvaloniaFact]
    public async Task Terminal_feature_switch_reverts_when_the_tablet_is_gone()
    {
        var ui = await AsAsync("admin");
        // The terminal is inserted with an empty features object and loaded into the page. It is
        // then deleted from the store, so the next save targets a row that is gone.
        var id = Store.Insert("terminals", new JsonObject { ["name"] = Unique("Spare"), ["brand_id"] = Brand2, ["features"] = new JsonObject() })["id"]!.ToString();
        var vm = await Loaded(new AdminTerminalsViewModel());
        var spare = vm.Terminals.Single(t => t.Id == id);
        Store.Delete("terminals", t => Store.Text(t["id"]) == id);

        var mood = spare.Features.Single(f => f.Key == "mood");
        // The failed save sets the switch back off and raises a toast saying the tablet no longer
        // exists.
        mood.IsOn = true;
        await Harness.WaitUntil(() => !mood.IsOn);
        Assert.Contains(ui.Toasts, t => t.Contains("no longer exists"));
    }

    // ----- 7. visitors -----------------------------------------------------------------------

    [AvaloniaFact]
    public async Task Visitors_log_badges_and_watchlist()
    {
        await AsAsync("admin");
        var vm = await Loaded(new AdminVisitorsViewModel());
        // LogRows is read through Cast, which yields VisitorItem rows.
        var log = vm.LogRows.Cast<VisitorItem>().ToList();
        var priya = log.Single(v => v.Name == "Priya Raman");
        // A seeded visitor is on site wearing badge "Visitor 1"; the photo arrives later, so
        // HasPhoto is awaited.
        Assert.True(priya.OnSite);
        Assert.Equal("Visitor 1", priya.Badge);
        await Harness.WaitUntil(() => priya.HasPhoto);
        Assert.True(log.Single(v => v.Name == "Dean Mercer").FlagWarn);
        // Query filters LogRows down to the one matching visitor, and clearing the query restores
        // the full log.
        vm.Query = "ofsted";
        Assert.Single(vm.LogRows.Cast<VisitorItem>());
        vm.Query = "";

        vm.PrevDayCommand.Execute(null);
        // PrevDayCommand reloads the log for the previous day in the background. The wait holds
        // until loading ends and that day's visitor appears, after which today's on-site visitor
        // is gone.
        await Harness.WaitUntil(() => !vm.IsLogLoading && vm.LogRows.Cast<VisitorItem>().Any(v => v.Name == "Hannah Okafor"));
        Assert.DoesNotContain(vm.LogRows.Cast<VisitorItem>(), v => v.Name == "Priya Raman");

        Assert.Equal("Worn by Priya Raman", vm.Badges.Single(b => b.Label == "Visitor 1").StatusText);
        var label = Unique("Desk");
        vm.NewBadgeLabel = label;
        // A new badge gets a 64-character code, and its QR image becomes SelectedBadgeQr.
        await vm.AddBadgeCommand.ExecuteAsync(null);
        var badge = vm.Badges.Single(b => b.Label == label);
        Assert.Equal(64, badge.Code.Length);
        Assert.NotNull(vm.SelectedBadgeQr);
        badge.Active = false;
        // Setting Active saves the badge by itself; the wait checks both that IsBusy has cleared
        // and that the stored active value is false.
        await Harness.WaitUntil(() => !badge.IsBusy && Store.Find("visitor_badges", "code", badge.Code)!["active"]!.GetValue<bool>() == false);

        var plate = Unique("AB12").ToUpperInvariant();
        // The two commands make the new entry a plate that blocks before its value is added.
        vm.SetWatchPlateCommand.Execute(null);
        vm.SetWatchBlockCommand.Execute(null);
        vm.NewWatchValue = plate;
        await vm.AddWatchCommand.ExecuteAsync(null);
        var entry = vm.Watchlist.Single(w => w.Value == plate);
        Assert.True(entry.IsPlate && entry.Blocks);
        entry.Active = false;
        // Deactivating an entry saves on its own, like a badge, and RemoveWatchCommand then
        // deletes the stored row.
        await Harness.WaitUntil(() => !entry.IsBusy && !Store.Find("visitor_watchlist", "id", entry.Id)!["active"]!.GetValue<bool>());
        await vm.RemoveWatchCommand.ExecuteAsync(entry);
        Assert.Null(Store.Find("visitor_watchlist", "id", entry.Id));
    }

    // ----- the views -------------------------------------------------------------------------

    [AvaloniaFact]
    public async Task Admin_pages_bind_without_errors()
    {
        await AsAsync("admin");
        // Every page is loaded first and then put into a state that shows more of its parts: a
        // selected brand, the new-location form, the term editor and the broadcast composer.
        var pages = new PageViewModel[]
        {
            new AdminSettingsViewModel(), new AdminBrandsViewModel(), new AdminLocationsViewModel(),
            new TermDatesPageViewModel(), new SignInDomainsViewModel(), new AdminTerminalsViewModel(),
            new AdminVisitorsViewModel(),
        };
        foreach (var page in pages) await page.EnsureLoadedAsync();
        ((AdminBrandsViewModel)pages[1]).Select(((AdminBrandsViewModel)pages[1]).Brands[0]);
        ((AdminLocationsViewModel)pages[2]).StartCreateCommand.Execute(null);
        ((TermDatesPageViewModel)pages[3]).EditTermCommand.Execute(null);
        ((AdminTerminalsViewModel)pages[5]).ComposeCommand.Execute(null);
        // Clears the binding errors logged so far, so only errors from showing the windows are
        // counted.
        Harness.TakeBindingErrors();
        foreach (var page in pages)
        {
            // The page view model is the window's content. The assert then checks that a
            // UserControl was created with that page as its DataContext.
            var window = new Window { Content = page, Width = 1300, Height = 900 };
            window.Show();
            // RunJobs drains the UI dispatcher, so layout and bindings run before the check.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            if (page is AdminVisitorsViewModel v)
            {
                // The visitors page has more views; showing the badges and the watchlist brings
                // their bindings into the check too.
                v.ShowBadgesCommand.Execute(null);
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                v.ShowWatchlistCommand.Execute(null);
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            }
            Assert.NotNull(window.GetVisualDescendants().OfType<UserControl>().FirstOrDefault(c => c.DataContext == page));
            window.Close();
        }
        var errors = Harness.TakeBindingErrors();
        // The message lists every error, so a failure shows which bindings broke.
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }
}
