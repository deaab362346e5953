/*
 * Drives the add-child and add-terminal wizards through their view models as a signed-in admin,
 * then reads the backend Store directly to check what each wizard wrote. Each test opens its
 * wizard from the page that launches it inside a ShellViewModel, steps with ContinueCommand, and
 * checks step state, localized texts from Loc.T and the created rows. Names and emails get a
 * random six-character suffix from Unique. Dispose removes every row the wizards could have made,
 * matched by test surnames, initials, wiz- emails and Wizard Way streets, so the shared Store
 * keeps the counts other tests compare against.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Features.Admin.Terminals;
using ZalvoVo.Desktop.Features.Children.List;
using ZalvoVo.Desktop.Features.Children.Record;
using ZalvoVo.Desktop.Features.Wizards.Child;
using ZalvoVo.Desktop.Features.Wizards.Terminal;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

/// <summary>The add-child and add-terminal wizards, as an admin, against the stand-in.</summary>
public class ChildTerminalWizardTests : IDisposable
{
    /// <summary>
    /// Ids of rows the seeded Store is expected to hold: two brands, a site listed under Brand1 and
    /// a guardian user that the search "pat par" finds.
    /// </summary>
    private const string Brand1 = "10000000-0000-4000-8000-000000000001";
    private const string Brand2 = "10000000-0000-4000-8000-000000000002";
    private const string OakLane = "20000000-0000-4000-8000-000000000001";
    private const string Parent = "30000000-0000-4000-8000-000000000005";

    /// <summary>
    /// Static, so the helpers, the tests and Dispose all read and clean the same Store instance.
    /// </summary>
    private static Store Store => Harness.Backend.Store;
    /// <summary>
    /// Appends the first six hex digits of a new Guid with no separator, so Unique("Ivy") gives Ivy
    /// followed by six lowercase hex digits; callers that want a space put it in the name, as in
    /// "Hall tablet ".
    /// </summary>
    private static string Unique(string name) => $"{name}{Guid.NewGuid().ToString("N")[..6]}";

    /// <summary>
    /// xUnit calls Dispose after each test in this class, so cleanup runs even when an assertion
    /// has failed.
    /// </summary>
    public void Dispose()
    {
        // What the wizards made in this test: children by their test surname, terminals and sites by their marks.
        var kids = Store.Where("children", c => Store.Text(c["last_name"]) is "Wizardtest" or "Wzq" || Store.Text(c["last_initials"]) == "WZ")
            .Select(c => Store.Text(c["id"])).ToHashSet();
        // The child ids are gathered first because guardian link rows carry only child_id; the
        // links are deleted before the children they point at.
        Store.Delete("child_guardians", g => kids.Contains(Store.Text(g["child_id"])));
        Store.Delete("children", c => kids.Contains(Store.Text(c["id"])));
        // Emails are collected from terminals first because the same address keys the auth_users
        // and profiles rows made with each terminal; the ?? "" keeps a null email from throwing in
        // StartsWith.
        var emails = Store.Where("terminals", t => (Store.Text(t["email"]) ?? "").StartsWith("wiz-")).Select(t => Store.Text(t["email"])).ToHashSet();
        Store.Delete("terminals", t => emails.Contains(Store.Text(t["email"])));
        Store.Delete("auth_users", u => emails.Contains(Store.Text(u["email"])));
        Store.Delete("profiles", p => emails.Contains(Store.Text(p["email"])));
        // Sites added on the way by the terminal wizard are found by the street prefix that
        // Unique("Wizard Way ") produces.
        Store.Delete("locations", l => (Store.Text(l["street_name"]) ?? "").StartsWith("Wizard Way"));
    }

    // ----- add child ---------------------------------------------------------------------------

    private static async Task<(ShellViewModel Shell, AddChildViewModel Wizard)> OpenChildWizardAsync()
    {
        // Opens the wizard the way a user would, from the children list's Add child command; the
        // shell is returned too, so a test can follow navigation such as OpenRecordCommand.
        await Harness.SignInAsync("admin");
        var shell = new ShellViewModel();
        shell.GoTo("children");
        var list = await PeopleTests.PageAsync<ChildrenListViewModel>(shell);
        list.AddChildCommand.Execute(null);
        return (shell, await PeopleTests.PageAsync<AddChildViewModel>(shell));
    }

    /// <summary>
    /// One checked step forward: the wizard must allow Continue, and the step index must grow by
    /// exactly one, so a Continue that creates, jumps or stays put fails here.
    /// </summary>
    private static async Task Next(AddChildViewModel w)
    {
        // On failure the message is the wizard's FixFirst hint, or the current step's key when
        // there is none, which names the step that blocked.
        Assert.True(w.CanContinue, w.FixFirst ?? w.CurrentStep.Key);
        var at = w.Step;
        await w.ContinueCommand.ExecuteAsync(null);
        Assert.Equal(at + 1, w.Step);
    }

    /// <summary>Walks brand (the given one), no location, no guardians, no details, an empty week, and creates.</summary>
    private static async Task QuickCreate(AddChildViewModel w, string brandId)
    {
        // From the name step to the brand step; brand options load asynchronously, so they are
        // awaited before one is picked.
        await Next(w);
        await Harness.WaitUntil(() => w.Brand!.Options.Count > 0);
        w.Brand!.Selected = w.Brand.Options.Single(o => o.Id == brandId);
        // Four Continues leave brand, location, guardians and about with nothing entered, ending
        // on the timetable step at index 5 with an empty week.
        for (var i = 0; i < 4; i++) await Next(w);
        // The last Continue creates the child instead of moving on a step, so it is called
        // directly rather than through Next; it follows a 400 ms pause, as every create call in
        // these tests does.
        await Task.Delay(400);
        await w.ContinueCommand.ExecuteAsync(null);
        // CreateError is shown as the failure message if the wizard did not finish.
        Assert.True(w.IsFinished, w.CreateError);
    }

    [AvaloniaFact]
    public async Task Add_child_with_brand_location_guardian_details_and_mornings_then_open_its_record()
    {
        var (shell, w) = await OpenChildWizardAsync();
        var first = Unique("Ivy");
        w.Name.FirstName = first;
        w.Name.MiddleName = "Rose";
        w.Name.LastName = "Wizardtest";
        // In full mode the preview joins first, middle and last name with single spaces.
        Assert.Equal($"{first} Rose Wizardtest", w.Name.Preview);
        await Next(w);

        await Harness.WaitUntil(() => w.Brand!.Options.Count > 0);
        // The brand step lists every brand in the Store.
        Assert.Equal(Store.All("brands").Count, w.Brand!.Options.Count);
        // The brand is chosen through the option's IsSelected here, while QuickCreate sets
        // Brand.Selected, so both ways of choosing are covered.
        w.Brand.Options.Single(o => o.Id == Brand1).IsSelected = true;
        await Next(w);

        // More than one option is awaited because the list holds one extra entry besides the
        // brand's sites, as the count below checks: the sites of Brand1 plus one.
        await Harness.WaitUntil(() => w.Location.Options.Count > 1);
        Assert.Equal(Store.Where("locations", l => Store.Text(l["brand_id"]) == Brand1).Count + 1, w.Location.Options.Count);
        w.Location.Options.Single(o => o.Id == OakLane).IsSelected = true;
        await Next(w);

        // Guardians is nullable; the wait on ShowSearch lets the step finish loading before a
        // query is typed.
        var g = w.Guardians!;
        await Harness.WaitUntil(() => g.ShowSearch);
        // Two partial words must match exactly one user, the Parent id; PickSingleMatch then
        // selects that single result.
        g.Query = "pat par";
        Assert.Equal(Parent, Assert.Single(g.Results).UserId);
        g.PickSingleMatch();
        Assert.Equal([Parent], g.SelectedIds);
        await Next(w);

        w.About.Allergies = "Peanuts";
        // Days[4] and Months[5] are stored as "4" and "5" below, so in both lists the index equals
        // the number stored.
        w.About.BirthDay = w.About.Days[4];
        w.About.BirthMonth = w.About.Months[5];
        w.About.EmergencyContactName = "Pat Parent";
        await Next(w);

        // The expected AM and PM labels are built from the attendance_windows setting: the
        // half-day's arrival start, an en dash, then its departure end.
        var windows = (JsonObject)Store.Find("system_settings", "key", "attendance_windows")!["value"]!;
        string Label(string half) => $"{windows[half + "_arrival"]!["start"]}–{windows[half + "_departure"]!["end"]}";
        // The timetable fills its labels asynchronously, so the AM label is awaited before both
        // are compared.
        await Harness.WaitUntil(() => w.Timetable.AmLabel == Label("morning"));
        Assert.Equal(Label("afternoon"), w.Timetable.PmLabel);
        // Mornings turns AM on and PM off for every listed day; the five days give a count text
        // built with 5.
        w.Timetable.MorningsCommand.Execute(null);
        Assert.All(w.Timetable.Days, d => Assert.True(d.Am && !d.Pm));
        Assert.Equal(Loc.T("wizard-child.timetable.count", 5), w.Timetable.CountText);
        await Task.Delay(400);
        await w.ContinueCommand.ExecuteAsync(null);

        Assert.True(w.IsFinished, w.CreateError);
        Assert.Null(w.AboutError);
        var child = Store.Find("children", "id", w.Created!.Id)!;
        Assert.Equal($"{first} Rose Wizardtest", Store.Text(child["display_name"]));
        Assert.Equal(Brand1, Store.Text(child["brand_id"]));
        Assert.Equal(OakLane, Store.Text(child["location_id"]));
        // The schedule is stored per weekday key with am and pm flags, which read back as the
        // texts "true" and "false".
        Assert.Equal("true", Store.Text(child["schedule"]!["wed"]!["am"]));
        Assert.Equal("false", Store.Text(child["schedule"]!["wed"]!["pm"]));
        Assert.Equal("Peanuts", Store.Text(child["allergies"]));
        Assert.Equal(("4", "5"), (Store.Text(child["birth_day"]), Store.Text(child["birth_month"])));
        Assert.Equal("Pat Parent", Store.Text(child["emergency_contact_name"]));
        // Exactly one guardian link must join the new child to the chosen parent.
        Assert.Single(Store.Where("child_guardians", x => Store.Text(x["child_id"]) == w.Created.Id && Store.Text(x["user_id"]) == Parent));

        // The done screen opens the new child's record in the same shell, and the record's title
        // is the display name.
        await w.OpenRecordCommand.ExecuteAsync(null);
        var record = await PeopleTests.PageAsync<ChildRecordViewModel>(shell);
        Assert.Equal($"{first} Rose Wizardtest", record.Title);
    }

    [AvaloniaFact]
    public async Task Add_child_by_initials_and_double_barrelled_name_and_add_another_starts_over()
    {
        var (_, w) = await OpenChildWizardAsync();
        w.Name.IsInitials = true;
        // The trailing space in "Jo " is dropped: the preview reads "Jo K WZ".
        w.Name.FirstInitials = "Jo ";
        w.Name.MiddleInitials = "K";
        w.Name.LastInitials = "WZ";
        Assert.Equal("Jo K WZ", w.Name.Preview);
        // In initials mode the preview label names the mode in upper case.
        Assert.Equal(Loc.T("wizard-child.name.preview", Loc.T("wizard-child.name_mode.initials").ToUpper()), w.Name.PreviewLabel);
        await QuickCreate(w, Brand2);
        var initials = Store.Find("children", "id", w.Created!.Id)!;
        Assert.Equal(("initials", "Jo K WZ", Brand2), (Store.Text(initials["name_mode"]), Store.Text(initials["display_name"]), Store.Text(initials["brand_id"])));
        // Only the initials are kept, so first_name is missing or JSON null in the stored row.
        Assert.Null(initials["first_name"]);

        // Add another goes back to step 0 with an empty full-name form and no rail step marked
        // done, while BrandId keeps the last brand.
        await w.AddAnotherCommand.ExecuteAsync(null);
        Assert.False(w.IsFinished);
        Assert.Equal(0, w.Step);
        Assert.True(w.Name.IsFull);
        Assert.False(w.Name.HasAnyText);
        Assert.All(w.Rail, r => Assert.False(r.IsDone));
        Assert.Equal(Brand2, w.BrandId);

        var first = Unique("Arlo");
        // Double mode puts DoubleName and LastName together with a hyphen after the first name.
        w.Name.IsDouble = true;
        w.Name.FirstName = first;
        w.Name.DoubleName = "Bennett";
        w.Name.LastName = "Wzq";
        Assert.Equal($"{first} Bennett-Wzq", w.Name.Preview);
        await QuickCreate(w, Brand2);
        var dbl = Store.Find("children", "id", w.Created!.Id)!;
        // The mode is stored as "double_barrel", the same key that NameMode takes in the theory
        // below.
        Assert.Equal(("double_barrel", $"{first} Bennett-Wzq"), (Store.Text(dbl["name_mode"]), Store.Text(dbl["display_name"])));
    }

    [AvaloniaFact]
    public async Task Add_child_steps_say_what_is_missing()
    {
        var (_, w) = await OpenChildWizardAsync();
        // A fresh wizard cannot continue, and its blank preview carries the full-mode label.
        Assert.False(w.CanContinue);
        Assert.Equal(Loc.T("wizard-child.name.preview", Loc.T("wizard-child.name_mode.full").ToUpper()), w.Name.PreviewLabel);
        Assert.True(w.Name.PreviewIsBlank);
        w.Name.FirstName = "Solo";
        // A first name alone is not enough, and the rail will not jump ahead to the brand step
        // either.
        Assert.False(w.CanContinue);
        Assert.False(w.Rail[1].CanJump);
        w.Name.LastName = "Wizardtest";
        await Next(w);

        await Harness.WaitUntil(() => w.Brand!.Options.Count > 0);
        // Clearing the brand blocks Continue again until one is chosen.
        w.Brand!.Selected = null;
        Assert.False(w.CanContinue);
        w.Brand.Selected = w.Brand.Options.Single(o => o.Id == Brand1);
        await Next(w);
        // The location step is optional: with no site chosen the button reads as continuing
        // without one.
        Assert.Equal(Loc.T("wizard-child.location.continue_without"), w.ContinueText);
        await Next(w);

        await Harness.WaitUntil(() => w.Guardians!.ShowSearch);
        // A query with no match shows a no-matches text that quotes it, and the step still lets
        // the user go on without a guardian.
        w.Guardians!.Query = "nobody-by-this-name";
        Assert.True(w.Guardians.NoMatches);
        Assert.Equal(Loc.T("wizard-child.guardians.no_matches", "nobody-by-this-name"), w.Guardians.NoMatchText);
        Assert.Equal(Loc.T("wizard-child.guardians.continue_without"), w.ContinueText);
        await Next(w);

        // With nothing entered, the about step offers to skip.
        Assert.Equal(Loc.T("wizard-child.about.skip"), w.ContinueText);
        // By the index rule above this is day 30; a day with no month counts as a half-filled
        // birthday and blocks Continue.
        w.About.BirthDay = w.About.Days[30];
        Assert.Equal(Loc.T("wizard-child.about.birthday_half"), w.About.BirthdayProblem);
        Assert.False(w.CanContinue);
        // Day 30 with Months[2] is rejected, and the message carries the day and the month's
        // label; Months[4] accepts day 30 and clears FixFirst.
        w.About.BirthMonth = w.About.Months[2];
        Assert.Equal(Loc.T("wizard-child.about.birthday_invalid", 30, w.About.Months[2].Label), w.About.BirthdayProblem);
        Assert.False(w.CanContinue);
        w.About.BirthMonth = w.About.Months[4];
        Assert.True(w.CanContinue);
        Assert.Null(w.FixFirst);
    }

    /// <summary>
    /// Each row gives a mode, the four full-name parts, the three initials, the expected preview
    /// and validity. Parts that belong to other modes are ignored; a blank last name leaves "Ava"
    /// and is not valid; " a b Cde" loses its spaces and is cut to four characters, "abCd", and is
    /// not valid without last initials; double mode with no double name shows "Ava Lee" and is not
    /// valid.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("full", "Ava", "Rose", "Lee", "", "", "", "", "Ava Rose Lee", true)]
    [InlineData("full", "Ava", "", " ", "", "", "", "", "Ava", false)]
    [InlineData("initials", "", "", "", "", "A", "", "L", "A L", true)]
    [InlineData("initials", "Ava", "", "Lee", "", " a b Cde", "", "", "abCd", false)]
    [InlineData("double_barrel", "Ava", "", "Lee", "Cole", "", "", "", "Ava Cole-Lee", true)]
    [InlineData("double_barrel", "Ava", "", "Lee", "", "", "", "", "Ava Lee", false)]
    public void Child_names_compose_by_mode(string mode, string first, string middle, string last, string dbl,
        string fi, string mi, string li, string shown, bool complete)
    {
        // Only app setup is needed: the name form is tested on a bare AddChildViewModel, with no
        // sign-in or shell.
        Harness.InitApp();
        var n = new AddChildViewModel().Name;
        // NameMode is set before the parts, and parts for every mode are filled in, so the preview
        // and validity must come from the chosen mode alone.
        n.NameMode = mode;
        (n.FirstName, n.MiddleName, n.LastName, n.DoubleName) = (first, middle, last, dbl);
        (n.FirstInitials, n.MiddleInitials, n.LastInitials) = (fi, mi, li);
        Assert.Equal(shown, n.Preview);
        Assert.Equal(complete, n.IsValid);
    }

    // ----- add terminal ------------------------------------------------------------------------

    private static async Task<(ShellViewModel Shell, AddTerminalViewModel Wizard)> OpenTerminalWizardAsync()
    {
        // Opens the wizard from the terminals admin page; the brand list loads asynchronously, so
        // it is awaited before returning.
        await Harness.SignInAsync("admin");
        var shell = new ShellViewModel();
        shell.GoTo("admin-terminals");
        var page = await PeopleTests.PageAsync<AdminTerminalsViewModel>(shell);
        page.AddTerminalCommand.Execute(null);
        var w = await PeopleTests.PageAsync<AddTerminalViewModel>(shell);
        await Harness.WaitUntil(() => w.Brands.Count > 0);
        return (shell, w);
    }

    /// <summary>Name, the brand, its first site, the email; stops on the type step.</summary>
    private static async Task ToTypeStep(AddTerminalViewModel w, string name, string email)
    {
        w.Name = name;
        await w.ContinueCommand.ExecuteAsync(null);
        // Brand1 and OakLane are chosen; the site list loads after the brand step, so the wait
        // checks both that the list shows and that loading has ended.
        w.SelectBrandCommand.Execute(w.Brands.Single(b => b.Id == Brand1));
        await w.ContinueCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => w.ShowLocationList && !w.IsLocationsLoading);
        w.SelectLocationCommand.Execute(w.Locations.Single(l => l.Id == OakLane));
        await w.ContinueCommand.ExecuteAsync(null);
        w.Email = email;
        await w.ContinueCommand.ExecuteAsync(null);
        // The four Continues pass name, brand, location and email, so the wizard must now be on
        // the type step.
        Assert.True(w.IsTypeStep);
    }

    [AvaloniaFact]
    public async Task Add_terminal_at_a_site_added_on_the_way_shows_on_the_terminals_page_and_copies_instructions()
    {
        var (shell, w) = await OpenTerminalWizardAsync();
        var name = Unique("Hall tablet ");
        // A suggestion fills Name; it is then replaced by a unique name so the new terminal can be
        // found by name on the terminals page.
        w.UseSuggestionCommand.Execute(w.NameSuggestions[0]);
        Assert.Equal(w.NameSuggestions[0], w.Name);
        w.Name = name;
        await w.ContinueCommand.ExecuteAsync(null);

        // Every brand in the Store is offered.
        Assert.Equal(Store.All("brands").Count, w.Brands.Count);
        w.SelectBrandCommand.Execute(w.Brands.Single(b => b.Id == Brand2));
        await w.ContinueCommand.ExecuteAsync(null);
        Assert.True(w.IsLocationStep);
        await Harness.WaitUntil(() => !w.IsLocationsLoading && w.Locations.Count > 0);
        // Unlike the child wizard's list, this one holds exactly Brand2's sites, with no extra
        // entry.
        Assert.Equal(Store.Where("locations", l => Store.Text(l["brand_id"]) == Brand2).Count, w.Locations.Count);

        var street = Unique("Wizard Way ");
        // The toggle opens the add-site form; its preview joins number and street and names the
        // selected brand.
        w.ToggleAddLocationCommand.Execute(null);
        w.NewStreetNumber = "9";
        w.NewStreetName = street;
        Assert.Equal(Loc.T("wizard-terminal.location.add.preview", $"9 {street}", w.SelectedBrand!.Name), w.NewLocationPreview);
        // Saving writes the site under the selected brand, selects it and closes the form, as the
        // next checks show.
        await w.SaveLocationCommand.ExecuteAsync(null);
        Assert.Null(w.AddLocationError);
        var site = Store.Where("locations", l => Store.Text(l["street_name"]) == street).Single();
        Assert.Equal(Brand2, Store.Text(site["brand_id"]));
        Assert.Equal(Store.Text(site["id"]), w.SelectedLocation!.Id);
        Assert.False(w.IsAddingLocation);
        await w.ContinueCommand.ExecuteAsync(null);

        var email = Unique("wiz-hall-") + "@nursery.test";
        // A malformed address shows an error and blocks Continue.
        w.Email = "wiz@x";
        Assert.True(w.EmailShowsError);
        Assert.False(w.CanContinue);
        // The address is typed in upper case; its domain draws the off-domain help text, yet
        // Continue still proceeds.
        w.Email = email.ToUpperInvariant();
        Assert.True(w.EmailOffDomain);
        Assert.Equal(Loc.T("wizard-terminal.email.off_domain"), w.EmailHelp);
        await w.ContinueCommand.ExecuteAsync(null);

        // On the type step the footer asks for a type until one is selected.
        Assert.Equal(Loc.T("wizard-terminal.hint.need_type"), w.FooterHint);
        w.SelectTypeCommand.Execute(w.Types.Single(t => t.Key == "observation"));
        await Task.Delay(400);
        await w.ContinueCommand.ExecuteAsync(null);
        Assert.True(w.IsFinished, w.CreateError);

        // The row is found by the lower-case address although it was typed in upper case, so the
        // email is saved lower-cased.
        var row = Store.Where("terminals", t => Store.Text(t["email"]) == email).Single();
        Assert.Equal((name, Brand2, Store.Text(site["id"]), "observation"),
            (Store.Text(row["name"]), Store.Text(row["brand_id"]), Store.Text(row["location_id"]), Store.Text(row["type"])));
        // The terminal row links to an auth user made with the same email, and that user's profile
        // carries the terminal's name and the role terminal.
        Assert.Equal(Store.Text(row["user_id"]), Store.Text(Harness.Backend.Auth.UserByEmail(email)!["id"]));
        var tablet = Store.Find("profiles", "user_id", Store.Text(row["user_id"]))!;
        Assert.Equal((name, "terminal"), (Store.Text(tablet["full_name"]), Store.Text(tablet["roles"]![0])));
        Assert.Equal(email, w.DoneEmail);

        // Copy the instructions: the app copies through its main window's clipboard, so the
        // headless app is given a desktop lifetime with a window for the while.
        var window = new Window();
        // The lifetime is swapped through Application's private instance field of type
        // IApplicationLifetime, found by reflection; Single requires exactly one such field.
        var lifetimeField = typeof(Application).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Single(f => f.FieldType == typeof(IApplicationLifetime));
        var app = Application.Current!;
        // The current lifetime is kept so the finally block can put it back even if copying fails.
        var lifetime = app.ApplicationLifetime;
        lifetimeField.SetValue(app, new ClassicDesktopStyleApplicationLifetime { MainWindow = window });
        try
        {
            window.Show();
            await w.CopyInstructionsCommand.ExecuteAsync(null);
            // The clipboard is read back from the same window that the app copied through.
            var copied = await window.Clipboard!.GetTextAsync();
            Assert.Contains(Loc.T("wizard-terminal.copy.heading", name), copied);
            Assert.Contains(w.DeviceStep1, copied);
        }
        finally
        {
            lifetimeField.SetValue(app, lifetime);
            window.Close();
        }

        // Back on the terminals page, the new terminal is listed with its email and as never seen.
        shell.GoTo("admin-terminals");
        var page = await PeopleTests.PageAsync<AdminTerminalsViewModel>(shell);
        var listed = page.Terminals.Single(t => t.Name == name);
        Assert.Equal(email, listed.Email);
        Assert.True(listed.IsNeverSeen);
    }

    [AvaloniaFact]
    public async Task Add_terminal_refuses_a_taken_email_and_add_another_keeps_brand_and_site()
    {
        var (shell, w) = await OpenTerminalWizardAsync();
        // An existing terminal's email is reused in upper case, so the taken check must hold
        // whatever the letter case.
        var taken = Store.Text(Store.All("terminals")[0]["email"])!;
        await ToTypeStep(w, Unique("Door "), taken.ToUpperInvariant());
        w.SelectTypeCommand.Execute(w.Types[0]);
        await Task.Delay(400);
        await w.ContinueCommand.ExecuteAsync(null);

        // Creation fails, and no second row with that email is written.
        Assert.False(w.IsFinished);
        Assert.Equal(Loc.T("wizard-terminal.error.email_taken"), w.CreateError);
        Assert.Single(Store.Where("terminals", t => Store.Text(t["email"]) == taken));

        // Stepping back from the failed create clears the error and returns to the email step; the
        // type stays selected, so one Continue reaches the type step and the next one creates.
        w.StepBackCommand.Execute(null);
        Assert.Null(w.CreateError);
        w.Email = Unique("wiz-door-") + "@nursery.test";
        await w.ContinueCommand.ExecuteAsync(null);
        await Task.Delay(400);
        await w.ContinueCommand.ExecuteAsync(null);
        Assert.True(w.IsFinished, w.CreateError);

        // Add another clears name, email and type but keeps the last brand and site, and returns
        // to a name step that asks for a name.
        w.AddAnotherCommand.Execute(null);
        Assert.True(w.IsNameStep);
        Assert.Equal(("", "", null), (w.Name, w.Email, w.SelectedType));
        Assert.Equal((Brand1, OakLane), (w.SelectedBrand!.Id, w.SelectedLocation!.Id));
        Assert.False(w.CanContinue);
        Assert.Equal(Loc.T("wizard-terminal.hint.need_name"), w.FooterHint);

        // The wizard can open the brands admin page, and the shell must then show it.
        Assert.True(w.CanOpenBrands);
        w.OpenBrandsCommand.Execute(null);
        await PeopleTests.PageAsync<ZalvoVo.Desktop.Features.Admin.Brands.AdminBrandsViewModel>(shell);
    }

    // ----- views -------------------------------------------------------------------------------

    /// <summary>Each step of both wizards, and their done screens, open with no binding error.</summary>
    [AvaloniaFact]
    public async Task Wizard_views_bind_without_errors()
    {
        // Both wizards are opened first, so the errors from their loading are dropped by this
        // TakeBindingErrors call and only the showing below is judged.
        var (_, child) = await OpenChildWizardAsync();
        var (_, terminal) = await OpenTerminalWizardAsync();
        Harness.TakeBindingErrors();

        // The view model is the window's Content; each step is then set by index, so Continue's
        // checks are bypassed and every step is drawn.
        var window = new Window { Content = child, Width = 1200, Height = 800 };
        window.Show();
        // A brand is chosen so the location step has sites to load.
        child.Brand!.Selected = child.Brand.Options.Single(o => o.Id == Brand1);
        for (var i = 0; i < child.Steps.Count; i++)
        {
            child.Step = i;
            // Location and guardian data load when their steps show, so each step waits until
            // loading ends, and RunJobs then flushes pending UI work so its view is built and
            // bound.
            await Harness.WaitUntil(() => !child.Location.IsLoading && !(child.Guardians?.IsLoading ?? false));
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
        window.Content = terminal;
        terminal.SelectBrandCommand.Execute(terminal.Brands.Single(b => b.Id == Brand1));
        await Harness.WaitUntil(() => terminal.Locations.Count > 0);
        // Terminal steps 0 to 4 are shown in turn, then the done screen through IsFinished.
        for (var i = 0; i < 5; i++)
        {
            terminal.Step = i;
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
        terminal.IsFinished = true;
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        window.Close();

        // Every binding error since the clear is collected and listed in the failure message.
        var errors = Harness.TakeBindingErrors();
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }
}
