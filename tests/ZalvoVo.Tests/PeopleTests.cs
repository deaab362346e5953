/*
 * Tests the people list, the person page and the three add-someone wizards as an admin, moving
 * through a real ShellViewModel against the harness backend. PeopleAsync signs in, opens the
 * people page and waits for rows, and PageAsync waits until the shell's current page is of the
 * wanted type and done loading, so each test goes from list to detail or wizard through shell
 * navigation. The person-detail test changes a shared seeded staff account and puts its profile
 * and sign-in factors back afterwards. Wizard tests use fresh GUID-based emails so accounts never
 * clash between runs. The last test renders each view at each wizard step and fails on binding
 * errors.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using QRCoder;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Features.People.Detail;
using ZalvoVo.Desktop.Features.People.List;
using ZalvoVo.Desktop.Features.Wizards.External;
using ZalvoVo.Desktop.Features.Wizards.Parent;
using ZalvoVo.Desktop.Features.Wizards.Staff;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

/// <summary>The people list, the person page and the three add-someone wizards, as an admin.</summary>
public class PeopleTests
{
    /// <summary>
    /// Seeded user ids: Staff is the shared staff account, NewParent a parent account not yet set
    /// up.
    /// </summary>
    private const string Staff = "30000000-0000-4000-8000-000000000004";
    private const string NewParent = "30000000-0000-4000-8000-000000000007";

    /// <summary>The page the shell shows once it is of type <typeparamref name="T"/> and loaded.</summary>
    internal static async Task<T> PageAsync<T>(ShellViewModel shell) where T : PageViewModel
    {
        // Matches only a page of type T whose IsLoading is false, so callers get a loaded page.
        await Harness.WaitUntil(() => shell.CurrentPage is T { IsLoading: false });
        return (T)shell.CurrentPage!;
    }

    internal static async Task<(ShellViewModel Shell, PeopleListViewModel List)> PeopleAsync()
    {
        await Harness.SignInAsync("admin");
        var shell = new ShellViewModel();
        shell.GoTo("people");
        var list = await PageAsync<PeopleListViewModel>(shell);
        // Rows arrive after the page finishes loading, so the wait also covers them.
        await Harness.WaitUntil(() => list.HasRows);
        return (shell, list);
    }

    /// <summary>
    /// Rows is the filtered view, so this yields only what filters and search leave visible.
    /// </summary>
    private static List<PersonRow> Visible(PeopleListViewModel list) => list.Rows.Cast<PersonRow>().ToList();

    /// <summary>
    /// Single throws unless exactly one profile has the email, which also checks that creation made
    /// no duplicate.
    /// </summary>
    private static JsonObject Profile(string email) =>
        Harness.Backend.Store.Where("profiles", p => Store.Text(p["email"]) == email).Single();

    [AvaloniaFact]
    public async Task People_list_searches_filters_hides_previews_and_opens_people_and_wizards()
    {
        var (shell, list) = await PeopleAsync();
        // Preview accounts are left out of the list, while external accounts are shown.
        Assert.DoesNotContain(Visible(list), r => r.Email == "preview@nursery.test");
        Assert.Contains(Visible(list), r => r.Email == "external@nursery.test");

        list.Query = "sky";
        Assert.Equal(["Sky Staff"], Visible(list).Select(r => r.Name));
        list.ClearFiltersCommand.Execute(null);

        // Picking the parent role shows only rows with that role and switches the main add button
        // to adding a parent.
        list.RoleFilters.Single(c => c.Key == "parent").SelectCommand.Execute(null);
        Assert.All(Visible(list), r => Assert.Contains("parent", r.Roles));
        Assert.Equal(Loc.T("people-list.add.parent"), list.PrimaryAddLabel);

        list.SelectedBrand = list.BrandOptions.Single(b => b.Name == "Bright Meadows");
        Assert.All(Visible(list), r => Assert.Equal("Bright Meadows", r.BrandName));
        list.ClearFiltersCommand.Execute(null);
        // After clearing, every row is visible again.
        Assert.Equal(list.Rows.Count, Visible(list).Count);
        Assert.NotNull(Visible(list).Single(r => r.Name == "Sky Staff").LocationName);

        list.OpenCommand.Execute(Visible(list).Single(r => r.Name == "Sky Staff"));
        var detail = await PageAsync<PersonDetailViewModel>(shell);
        Assert.Equal("Sky Staff", detail.Name);
        // Back returns the same list instance rather than building a new one.
        shell.Back();
        Assert.Same(list, shell.CurrentPage);

        // Each add key opens its own wizard type, and Back returns to the same list.
        foreach (var (key, type) in new[] { ("add-staff", typeof(AddStaffViewModel)), ("add-parent", typeof(ParentWizardViewModel)), ("add-external", typeof(AddExternalViewModel)) })
        {
            list.AddCommand.Execute(key);
            await Harness.WaitUntil(() => shell.CurrentPage?.GetType() == type);
            shell.Back();
            await Harness.WaitUntil(() => ReferenceEquals(shell.CurrentPage, list));
        }
    }

    [AvaloniaFact]
    public async Task Person_detail_shows_the_person_and_runs_its_actions()
    {
        // The seeded staff account is shared with other tests: put it back as it was afterwards.
        var db = Harness.Backend.Store;
        // Copied before the run so the profile and factors can be written back even if an
        // assertion fails.
        var before = Store.Copy(Profile("staff@nursery.test"));
        var factors = db.Where("auth_factors", f => Store.Text(f["user_id"]) == Staff).Select(Store.Copy).ToList();
        try { await PersonDetailRunsItsActions(); }
        finally
        {
            // The profile is overwritten with the copy, and the factors are deleted and
            // re-inserted so extras added by the test disappear.
            db.Update("profiles", p => Store.Text(p["user_id"]) == Staff, before);
            db.Delete("auth_factors", f => Store.Text(f["user_id"]) == Staff);
            foreach (var f in factors) db.Insert("auth_factors", f);
        }
    }

    private async Task PersonDetailRunsItsActions()
    {
        var (shell, list) = await PeopleAsync();
        list.OpenCommand.Execute(Visible(list).Single(r => r.UserId == Staff));
        var d = await PageAsync<PersonDetailViewModel>(shell);
        // Face enrolment loads separately from the page, so the wait covers it before the badge
        // and permission checks.
        await Harness.WaitUntil(() => d.FaceEnrolled is not null);

        Assert.Equal(Loc.T("role.staff"), d.RolePills.Single().Text);
        Assert.Contains(d.Facts, f => f.Value == "staff@nursery.test");
        Assert.Equal("Little Acorns", d.SelectedBrand?.Name);
        Assert.True(d.HasBadge);
        Assert.NotNull(d.BadgeQr);
        Assert.True(d.ShowPermissions);
        Assert.True(d.PermChildren);

        // a new badge, after the question
        var oldBadge = d.BadgeCode;
        // Started without awaiting, because the command waits on a confirmation dialog the test
        // must answer through the shell first.
        var badge = d.GenerateBadgeCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => shell.Dialog is not null);
        shell.Dialog!.ConfirmCommand.Execute(null);
        await badge;
        Assert.NotEqual(oldBadge, d.BadgeCode);
        // The new badge code is stored on the profile as well as shown.
        Assert.Equal(d.BadgeCode, Store.Text(Profile("staff@nursery.test")["badge_code"]));
        Assert.Contains("/verify", d.VerifyUrl);

        // two-step reset removes the sign-in app
        Harness.Backend.Store.Insert("auth_factors", new JsonObject { ["user_id"] = Staff, ["factor_type"] = "totp", ["status"] = "verified" });
        // Same confirm-then-await pattern as the badge, here after adding a verified TOTP factor
        // so the reset has something to remove.
        var reset = d.ResetMfaCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => shell.Dialog is not null);
        shell.Dialog!.ConfirmCommand.Execute(null);
        await reset;
        // Every factor for the user is removed, not only the one just added.
        Assert.Empty(Harness.Backend.Store.Where("auth_factors", f => Store.Text(f["user_id"]) == Staff));

        // permissions reach the capabilities
        d.PermPeople = true;
        await d.SavePermissionsCommand.ExecuteAsync(null);
        Assert.False(d.PermissionsDirty);
        Assert.Contains("people.manage", ((JsonArray)Profile("staff@nursery.test")["permissions"]!).Select(x => (string?)x));

        // setting and week
        d.SelectedLocation = d.Locations.Single(l => l.Name.Contains("Elm"));
        d.Days[0].Am = true;
        Assert.True(d.IsDirty);
        await d.SaveCommand.ExecuteAsync(null);
        var saved = Profile("staff@nursery.test");
        Assert.Equal("20000000-0000-4000-8000-000000000002", Store.Text(saved["location_id"]));
        Assert.True(saved["schedule"]!["mon"]!["am"]!.GetValue<bool>());

        // photo
        var png = new PngByteQRCode(new QRCodeGenerator().CreateQrCode("photo", QRCodeGenerator.ECCLevel.L)).GetGraphic(4);
        await d.SendPhotoAsync(d.Person!, Convert.ToBase64String(png), "image/png");
        // The avatar appears asynchronously after the upload; removing it clears the stored
        // avatar_url.
        await Harness.WaitUntil(() => d.HasAvatar);
        await d.RemovePhotoCommand.ExecuteAsync(null);
        Assert.Null(Store.Text(Profile("staff@nursery.test")["avatar_url"]));

        // opened by user id: a parent not yet set up gets a fresh setup code
        shell.Open("person-detail", NewParent);
        var p = await PageAsync<PersonDetailViewModel>(shell);
        Assert.True(p.HasPassword);
        Assert.False(p.IsStaffType);
        // For a parent not yet set up, a password reset issues an unused setup code, which the
        // last email to that parent must contain.
        await p.SendPasswordResetCommand.ExecuteAsync(null);
        var code = Harness.Backend.Store.Where("auth_codes", s => Store.Text(s["user_id"]) == NewParent && Store.Text(s["purpose"]) == "setup" && s["used_at"] is null).Single();
        Assert.Contains(Store.Text(code["code"])!, Harness.Backend.Outbox.Last("email", "newparent@nursery.test")!.Text);
    }

    [AvaloniaFact]
    public async Task Add_staff_creates_the_account_with_its_badge_and_lists_it()
    {
        var (shell, list) = await PeopleAsync();
        list.AddCommand.Execute("add-staff");
        var w = await PageAsync<AddStaffViewModel>(shell);
        // Brands load after the page, so the wait keeps the brand step from running against an
        // empty list.
        await Harness.WaitUntil(() => w.Brands.Count > 0);

        var email = $"nadia.{Guid.NewGuid():N}@nursery.test";
        w.Name = "Nadia Okoro";
        // Each Continue advances one step once its field is filled: name, email, job, brand,
        // location, schedule.
        await w.ContinueCommand.ExecuteAsync(null);
        w.Email = email;
        // This email raises no warning.
        Assert.Null(w.EmailWarning);
        await w.ContinueCommand.ExecuteAsync(null);
        // The second job suggestion is the one later stored as the job title.
        w.JobSuggestions[1].PickCommand.Execute(null);
        await w.ContinueCommand.ExecuteAsync(null);
        w.SelectedBrand = w.Brands.Single(b => b.Name == "Little Acorns");
        await w.ContinueCommand.ExecuteAsync(null);
        // Locations load after a brand is chosen; more than one means the brand's locations have
        // arrived.
        await Harness.WaitUntil(() => w.Locations.Count > 1);
        w.SelectedLocation = w.Locations.Single(l => l.Name == "Little Acorns Oak Lane");
        await w.ContinueCommand.ExecuteAsync(null);
        w.FillMorningsCommand.Execute(null);
        Assert.True(w.IsScheduleStep);

        // the press that arrives on the last step does not create
        await w.ContinueCommand.ExecuteAsync(null);
        Assert.Null(w.Created);
        // The pause lets the next press count as a separate one, so this press creates the
        // account.
        await Task.Delay(400);
        await w.ContinueCommand.ExecuteAsync(null);

        Assert.True(w.ShowDone);
        var created = w.Created!;
        Assert.NotNull(w.BadgeQr);
        var profile = Profile(email);
        Assert.Equal(created.BadgeCode, Store.Text(profile["badge_code"]));
        Assert.Equal("Room leader", Store.Text(profile["job_title"]));
        // The verify URL is fetched over HTTP and must serve a page carrying the new name.
        using (var http = new HttpClient())
            Assert.Contains("Nadia Okoro", await http.GetStringAsync(created.VerifyUrl));

        // Done returns to a fresh list page, where the new row shows the location name without the
        // brand name in front.
        w.DoneCommand.Execute(null);
        var fresh = await PageAsync<PeopleListViewModel>(shell);
        await Harness.WaitUntil(() => fresh.HasRows);
        Assert.Contains(Visible(fresh), r => r.Email == email && r.LocationName == "Oak Lane");
    }

    [AvaloniaFact]
    public async Task Add_parent_turns_the_phone_into_E164_links_children_and_sends_the_setup_code()
    {
        var (shell, list) = await PeopleAsync();
        list.AddCommand.Execute("add-parent");
        var w = await PageAsync<ParentWizardViewModel>(shell);

        var email = $"olu.{Guid.NewGuid():N}@example.org";
        w.Name = "Olu Adeyemi";
        w.Email = email;
        // A national number with spaces becomes the E.164 international form.
        w.Phone = "07700 900 555";
        Assert.Equal("+447700900555", w.PhoneParsed.E164);
        await w.NextCommand.ExecuteAsync(null);
        Assert.True(w.IsChildrenStep);

        w.SearchQuery = "mia";
        // Results come from an asynchronous search, so the wait ends once the single expected
        // child shows.
        await Harness.WaitUntil(() => w.Results.Count == 1 && w.Results[0].Name == "Mia Patel");
        w.ToggleChildCommand.Execute(w.Results[0]);
        await w.NextCommand.ExecuteAsync(null);
        // Brands load after the children step.
        await Harness.WaitUntil(() => w.Brands.Count > 0);
        w.SelectBrandCommand.Execute(w.Brands.Single(b => b.Name == "Little Acorns"));
        // Same pause as the staff wizard before the final press.
        await Task.Delay(400);
        await w.NextCommand.ExecuteAsync(null);

        // SubmitError is the assert message, so a failed submit shows its reason.
        Assert.True(w.ShowDone, w.SubmitError);
        // The setup code is eight characters; it appears in the message text and in the SMS sent
        // to the E.164 number.
        Assert.Equal(8, w.SetupCode.Length);
        Assert.True(w.SmsSent);
        Assert.Contains(w.SetupCode, w.MessageText);
        Assert.Contains(w.SetupCode, Harness.Backend.Outbox.Last("sms", "+447700900555")!.Text);
        var profile = Profile(email);
        var userId = Store.Text(profile["user_id"]);
        Assert.Equal("+447700900555", Store.Text(profile["phone_number"]));
        // Exactly one guardian link joins the new user to the chosen child.
        Assert.Single(Harness.Backend.Store.Where("child_guardians", g => Store.Text(g["user_id"]) == userId
            && Store.Text(g["child_id"]) == "40000000-0000-4000-8000-000000000003"));
        var code = Harness.Backend.Store.Where("auth_codes", s => Store.Text(s["user_id"]) == userId && Store.Text(s["purpose"]) == "setup").Single();
        Assert.Equal(w.SetupCode, Store.Text(code["code"]));

        // a taken email is refused and sent back to the details
        w.AddAnotherCommand.Execute(null);
        w.Name = "Second Parent";
        w.Email = "parent@nursery.test";
        w.Phone = "07700900556";
        await w.NextCommand.ExecuteAsync(null);
        await w.NextCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => w.SelectedBrand is not null || w.Brands.Count > 0);
        w.SelectBrandCommand.Execute(w.Brands.Single(b => b.Name == "Little Acorns"));
        await Task.Delay(400);
        await w.NextCommand.ExecuteAsync(null);
        Assert.False(w.ShowDone);
        Assert.True(w.EmailConflict);
        Assert.Equal(Loc.T("wizard-parent.email.taken"), w.EmailError);
        // Choosing a different email goes back to the details step.
        w.UseDifferentEmailCommand.Execute(null);
        Assert.True(w.IsDetailsStep);
    }

    [AvaloniaFact]
    public async Task Add_external_links_children_shows_the_setup_code_and_opens_the_person()
    {
        var (shell, list) = await PeopleAsync();
        list.AddCommand.Execute("add-external");
        var w = await PageAsync<AddExternalViewModel>(shell);

        var email = $"ada.{Guid.NewGuid():N}@example.org";
        w.FullName = "Dr Ada Lind";
        w.Email = email;
        await w.NextCommand.ExecuteAsync(null);
        Assert.True(w.IsBrandStep);
        // The brand is chosen through its own Select command.
        w.Brands.Single(b => b.Name == "Bright Meadows").SelectCommand.Execute(null);
        await w.NextCommand.ExecuteAsync(null);
        // The child search runs by itself on entering the step; SearchedOnce with IsSearching
        // false means results are final.
        await Harness.WaitUntil(() => w.SearchedOnce && !w.IsSearching);
        // Results are limited to children of the chosen brand.
        Assert.Contains("Isla Brown", w.Results.Select(r => r.Name));
        Assert.Contains("Noah Evans", w.Results.Select(r => r.Name));
        Assert.DoesNotContain("Ava Thompson", w.Results.Select(r => r.Name));
        w.Results.Single(r => r.Name == "Noah Evans").ToggleCommand.Execute(null);
        await w.NextCommand.ExecuteAsync(null);
        Assert.True(w.IsReviewStep);
        await Task.Delay(400);
        await w.NextCommand.ExecuteAsync(null);

        Assert.True(w.ShowDone, w.CreateError);
        Assert.True(w.EmailSent);
        // The displayed code is nine characters, while the raw SetupCode is what the email must
        // contain.
        Assert.Equal(9, w.SetupCodeDisplay.Length);
        Assert.Contains(w.SetupCode!, Harness.Backend.Outbox.Last("email", email)!.Text);

        // Opens the new person's page, which shows the external role and the chosen brand.
        w.OpenProfileCommand.Execute(null);
        var d = await PageAsync<PersonDetailViewModel>(shell);
        Assert.Equal("Dr Ada Lind", d.Name);
        Assert.Equal(Loc.T("role.external"), d.RolePills.Single().Text);
        Assert.Equal("Bright Meadows", d.SelectedBrand?.Name);
    }

    /// <summary>Each people view, with data in it and at each of its steps, opens with no binding error.</summary>
    [AvaloniaFact]
    public async Task People_views_bind_without_errors()
    {
        var (shell, list) = await PeopleAsync();
        list.OpenCommand.Execute(Visible(list).Single(r => r.UserId == Staff));
        var detail = await PageAsync<PersonDetailViewModel>(shell);
        // The wizards are built directly, not through the shell, and loaded before rendering.
        var staff = new AddStaffViewModel();
        var parent = new ParentWizardViewModel();
        var external = new AddExternalViewModel();
        foreach (var vm in new PageViewModel[] { staff, parent, external }) await vm.EnsureLoadedAsync();
        // The parent wizard runs a search on load, so its results exist before the children step.
        await Harness.WaitUntil(() => parent.SearchedOnce);

        // Drains earlier errors so only those raised while rendering are counted.
        Harness.TakeBindingErrors();
        var errors = new List<string>();
        // Shows the page, runs each step with dispatcher jobs after it so the new step's view
        // binds, then collects that view's errors.
        async Task Show(PageViewModel vm, params Func<Task>[] steps)
        {
            var window = new Window { Content = vm, Width = 1400, Height = 900 };
            window.Show();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            foreach (var step in steps)
            {
                await step();
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            }
            window.Close();
            errors.AddRange(Harness.TakeBindingErrors());
        }

        await Show(list);
        await Show(detail);
        await Show(staff,
            () => { staff.Name = "Bo Lind"; return staff.ContinueCommand.ExecuteAsync(null); },
            () => { staff.Email = "bo@gmail.com"; return staff.ContinueCommand.ExecuteAsync(null); },
            () => staff.ContinueCommand.ExecuteAsync(null),
            async () => { staff.SelectedBrand = staff.Brands[0]; await Harness.WaitUntil(() => staff.Locations.Count > 1); await staff.ContinueCommand.ExecuteAsync(null); },
            () => { staff.SelectedLocation = staff.Locations[1]; return staff.ContinueCommand.ExecuteAsync(null); },
            () =>
            {
                var b = staff.SelectedBrand!.Brand;
                // A created record is set by hand so the done and print views render without
                // creating a real account.
                staff.Created = new StaffCreated("u", "ABCDEF123456", "http://127.0.0.1/badges/staff/ABCDEF123456/verify", "Bo Lind", "bo@gmail.com", null, b, null, new());
                staff.IsFinished = true;
                staff.IsPrintViewOpen = true;
                return Task.CompletedTask;
            });
        await Show(parent,
            () => { parent.Name = "Bo Lind"; parent.Email = "bo@example.org"; parent.Phone = "02079460018"; return parent.NextCommand.ExecuteAsync(null); },
            () => { parent.ToggleChildCommand.Execute(parent.Results[0]); return parent.NextCommand.ExecuteAsync(null); },
            () => { parent.IsWide = false; parent.SelectBrandCommand.Execute(parent.Brands[0]); return Task.CompletedTask; },
            () => { parent.IsFinished = true; return Task.CompletedTask; });
        await Show(external,
            () => { external.FullName = "Bo Lind"; external.Email = "bo@example.org"; return external.NextCommand.ExecuteAsync(null); },
            () => { external.Brands[0].SelectCommand.Execute(null); return external.NextCommand.ExecuteAsync(null); },
            async () => { await Harness.WaitUntil(() => external.Results.Count > 0); external.Results[0].ToggleCommand.Execute(null); await external.NextCommand.ExecuteAsync(null); },
            () => { external.Created = new ExternalCreated { Ok = true, UserId = "u", EmailSent = true, SetupCode = "ABCDEFGH" }; external.IsFinished = true; return Task.CompletedTask; });
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }
}
