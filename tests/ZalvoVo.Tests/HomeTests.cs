using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Backend.Areas;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Features.Home;
using ZalvoVo.Desktop.Features.Parent.Children;
using ZalvoVo.Desktop.Features.ParentHome;
using ZalvoVo.Desktop.Features.Staff.MyChildren;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

public class HomeTests
{
    /// <summary>
    /// Child ids from the seed: Ava's is the id of the child store built for the term dates page,
    /// and Leo's is the child an attendance mark is written for in the realtime test.
    /// </summary>
    private const string Ava = "40000000-0000-4000-8000-000000000001";
    private const string Leo = "40000000-0000-4000-8000-000000000002";
    /// <summary>
    /// Used as the staff_id of the absence requests the HR test adds, so they appear as requests
    /// from that staff member.
    /// </summary>
    private const string StaffId = "30000000-0000-4000-8000-000000000004";

    /// <summary>
    /// The same Store the app loads from, so expected counts are computed from current data rather
    /// than fixed, and rows added by a test are seen by the page it then loads.
    /// </summary>
    private static Store Db => Harness.Backend.Store;

    /// <summary>
    /// Signs in, builds a fresh home page and awaits its load; a failed load fails here through
    /// ErrorMessage. Callers then cast page.Dashboard, whose type depends on the role.
    /// </summary>
    private static async Task<HomePageViewModel> LoadedHome(string role)
    {
        await Harness.SignInAsync(role);
        var page = new HomePageViewModel();
        await page.EnsureLoadedAsync();
        Assert.Null(page.ErrorMessage);
        return page;
    }

    /// <summary>
    /// Looks a tile up by its upper-cased label, so Tile(d, "Children") matches a tile labelled
    /// "CHILDREN"; Single fails if no tile or more than one has that label.
    /// </summary>
    private static StatTile Tile(HomeDashboard d, string label) => d.Tiles.Single(t => t.Label == label.ToUpperInvariant());

    [AvaloniaFact]
    public async Task Admin_home_shows_the_tiles_the_ranked_attention_card_and_the_panic_banner()
    {
        // Inserted before sign-in so the first load sees an unresolved alarm; the note's newline
        // is expected to come back as a space in the banner row's Note.
        var panic = Db.Insert("panic_alerts", new JsonObject
        {
            ["staff_name"] = "Sky Staff", ["note"] = "Need a second adult\nin the garden", ["resolved"] = false, ["created_at"] = Store.Now(),
        });
        try
        {
            var page = await LoadedHome("admin");
            var admin = Assert.IsType<AdminDashboardViewModel>(page.Dashboard);
            Assert.Equal(6, admin.Tiles.Count);
            // A child or profile with no status counts as active through the ?? default, matching
            // how the dashboard counts them.
            var active = Db.Where("children", c => (Store.Text(c["status"]) ?? "active") == "active").Count;
            var notSetUp = Db.Where("profiles", p => Store.Text(p["has_completed_setup"]) == "false").Count;
            Assert.Equal(active.ToString(), Tile(admin, "Children").Value);
            Assert.Equal(Db.All("profiles").Count.ToString(), Tile(admin, "People").Value);
            Assert.Equal($"{notSetUp} pending", Tile(admin, "People").Pill!.Text);
            var open = Db.Where("support_conversations", v => Store.Text(v["status"]) != "closed");
            // Unread means messages in a conversation that is not closed, not sent by staff and
            // with no read_at, summed over those conversations.
            var unread = open.Sum(v => Db.Where("support_messages", m => Store.Text(m["conversation_id"]) == Store.Text(v["id"])
                && Store.Text(m["from_staff"]) != "true" && m["read_at"] is null).Count);
            // Waiting counts recipients of forms that are not closed who have neither signed nor
            // declined.
            var waiting = Db.Where("consent_forms", f => Store.Text(f["status"]) != "closed").Sum(f => Db.Where("consent_form_recipients",
                r => Store.Text(r["form_id"]) == Store.Text(f["id"]) && r["signed_at"] is null && r["declined_at"] is null).Count);
            Assert.Equal(open.Count.ToString(), Tile(admin, "Open support").Value);
            Assert.Equal($"{unread} new", Tile(admin, "Open support").Pill!.Text);
            Assert.Equal(waiting.ToString(), Tile(admin, "Consent").Value);
            // Staff in is a fixed value from the seed rather than counted here.
            Assert.Equal("2", Tile(admin, "Staff in").Value);

            // Ranked: the overdue form, unread support, the form due soon, absences ... pending people last.
            var items = admin.Attention.Items;
            // The first four places are fixed by rank, and the pending-accounts item is expected
            // last whatever else is in between.
            Assert.Equal("Photo permissions for the new term", items[0].Title);
            Assert.Equal("Overdue", items[0].Pill!.Text);
            // The singular key is used when exactly one message is unread, the plural key for any
            // other count.
            Assert.Equal(Loc.T(unread == 1 ? "home.attention.unread_one" : "home.attention.unread", unread), items[1].Title);
            Assert.Equal("Forest School trip", items[2].Title);
            var toDecide = Db.Where("absence_requests", r => Store.Text(r["status"]) == "pending").Count;
            Assert.Equal($"{toDecide} absence requests to decide", items[3].Title);
            // Example: with one profile not set up the title reads "1 account not set up yet";
            // with three it reads "3 accounts not set up yet".
            Assert.Equal(notSetUp == 1 ? "1 account not set up yet" : $"{notSetUp} accounts not set up yet", items[^1].Title);
            // Compares the ranks sorted ascending with the ranks as listed, so the list must
            // already be in rank order.
            Assert.Equal(items.Select(i => i.Rank).Order(), items.Select(i => i.Rank));

            var row = Assert.Single(admin.Panics);
            Assert.Equal("Panic alarm raised by Sky Staff", row.Title);
            Assert.Equal("Need a second adult in the garden", row.Note);
            // Threads are capped at five: seven open conversations give five threads, three give
            // three.
            Assert.Equal(Math.Min(5, open.Count), admin.Threads.Count);
        }
        finally { Db.Delete("panic_alerts", r => Store.Text(r["id"]) == Store.Text(panic["id"])); }
    }

    [AvaloniaFact]
    public async Task Support_home_computes_the_children_and_attendance_tiles_like_the_admins()
    {
        // The support role gets the admin dashboard; its Children and Attendance tiles must hold
        // computed values, not the short unavailable caption.
        var support = Assert.IsType<AdminDashboardViewModel>((await LoadedHome("support")).Dashboard);
        var unavailable = Loc.T("home.unavailable.short");
        Assert.NotEqual(unavailable, Tile(support, "Children").Caption);
        Assert.NotEqual(unavailable, Tile(support, "Attendance").Caption);
    }

    [AvaloniaFact]
    public async Task Hr_home_lists_up_to_eight_pending_requests_with_the_overflow_line_and_todays_staff()
    {
        // Seven pending requests, dated 30 to 36 days ahead, are added to push the pending total
        // past the list's eight rows; the marker reason lets finally delete exactly these.
        var added = Enumerable.Range(0, 7).Select(i => Db.Insert("absence_requests", new JsonObject
        {
            ["staff_id"] = StaffId, ["type"] = "other", ["status"] = "pending", ["reason"] = "hr-overflow-test",
            ["start_date"] = HomeArea.Iso(HomeArea.Today.AddDays(30 + i)), ["end_date"] = HomeArea.Iso(HomeArea.Today.AddDays(30 + i)),
        })).ToList();
        try
        {
            var pending = Db.Where("absence_requests", r => Store.Text(r["status"]) == "pending").Count;
            var page = await LoadedHome("hr");
            var hr = Assert.IsType<HrDashboardViewModel>(page.Dashboard);
            // Example: with 10 pending, 8 rows show, MoreRequests is 2 and the line reads "and 2
            // more in absence approvals".
            Assert.Equal(8, hr.Requests.Count);
            Assert.Equal(pending - 8, hr.MoreRequests);
            Assert.Equal($"and {pending - 8} more in absence approvals", hr.MoreRequestsText);
            Assert.Equal("Sky Staff", hr.Requests[0].Name);
            Assert.Equal(pending.ToString(), Tile(hr, "Absence requests").Value);
            Assert.Equal("2", Tile(hr, "Staff in").Value);
            // Staff means profiles holding any of four roles and active, a missing status again
            // counting as active; the Staff in caption reads "of N staff".
            var staff = Db.Where("profiles", p => CoreArea.RolesOf(p).Any(r => r is "admin" or "support" or "hr" or "staff")
                                                  && (Store.Text(p["status"]) ?? "active") == "active").Count;
            Assert.Equal($"of {staff} staff", Tile(hr, "Staff in").Caption);
            Assert.Equal("1", Tile(hr, "Staff late").Value);
        }
        finally { Db.Delete("absence_requests", r => Store.Text(r["reason"]) == "hr-overflow-test"); }
    }

    [AvaloniaFact]
    public async Task Staff_home_shows_todays_register_for_the_setting_tiles_and_forms_to_answer()
    {
        var page = await LoadedHome("staff");
        var staff = Assert.IsType<StaffDashboardViewModel>(page.Dashboard);
        Assert.Equal("TODAY'S REGISTER AT LITTLE ACORNS OAK LANE", staff.RegisterTitle);
        // The register lists the children of the staff member's setting, the seed's Ava and Leo among them.
        Assert.Contains("Ava Thompson", staff.Rows.Select(r => r.Name));
        Assert.Contains("Leo Thompson", staff.Rows.Select(r => r.Name));
        // Rows[0] is in and Rows[1] absent, which is what the Here and Absent tiles count.
        Assert.Equal(DayState.In, staff.Rows[0].Day.State);
        Assert.Equal(DayState.Absent, staff.Rows[1].Day.State);
        Assert.Equal(4, staff.Tiles.Count);
        Assert.Equal("1", Tile(staff, "Here").Value);
        Assert.Equal("1", Tile(staff, "Absent").Value);

        // Selecting the absent filter narrows Rows in place, leaving only Leo.
        staff.Filters.Single(f => f.Key == "absent").SelectCommand.Execute(null);
        Assert.Equal("Leo Thompson", Assert.Single(staff.Rows).Name);

        Assert.True(staff.HasForms);
        Assert.Equal("Staff handbook acknowledgement", Assert.Single(staff.Forms.Items).Title);
    }

    [AvaloniaFact]
    public async Task External_home_shows_the_linked_childrens_cards_and_their_forms()
    {
        var page = await LoadedHome("external");
        var family = Assert.IsType<FamilyDashboardViewModel>(page.Dashboard);
        Assert.True(family.IsExternal);
        Assert.Equal(["Ava Thompson", "Noah Evans"], family.Children.Select(c => c.Name));
        Assert.Equal(["Little Acorns", "Bright Meadows"], family.Children.Select(c => c.Brand));
        Assert.Equal(["Oak Lane", "Riverside"], family.Children.Select(c => c.DetailLine));
        Assert.All(family.Children, c => Assert.False(c.HasWeek));
        var form = Assert.Single(family.Forms.Items, f => f.Title == "Information sharing agreement");
        Assert.StartsWith("For Noah Evans", form.Detail);
    }

    [AvaloniaFact]
    public async Task Parent_home_shows_each_childs_day_switches_child_and_opens_notifications_and_term_dates()
    {
        await Harness.SignInAsync("parent");
        var shell = new ShellViewModel();
        var home = Assert.IsType<ParentHomePageViewModel>(shell.CurrentPage);
        // The shell loads the parent home asynchronously; the test waits until both children have
        // a chip before picking one.
        await Harness.WaitUntil(() => home.ShowBento && home.Chips.Count == 2);
        home.Chips[0].SelectCommand.Execute(null);
        await Harness.WaitUntil(() => home.Today?.Name == "Ava Thompson");

        var tiles = home.LeftTiles.Concat(home.RightTiles).ToList();
        Assert.Matches(@"^\d+%$", tiles.OfType<AttendanceTile>().Single().Percent);
        Assert.Contains(tiles, t => t is MoodTile);
        Assert.Contains(tiles, t => t is PhotoTile);
        Assert.Equal("Pasta bake, apple slices", tiles.OfType<FoodTile>().Single().Foods);
        Assert.NotEmpty(tiles.OfType<ComingTile>().Single().Lines);
        Assert.Equal("Accident report", home.WhatsNew!.Rows[0].Title);
        Assert.Equal(3, home.BellCount);

        // Leo's day shows once his store has loaded.
        home.Chips[1].SelectCommand.Execute(null);
        // Leo's expected pill depends on the day the test runs: when WeekdayKey gives null for
        // today it reads "Closed · Weekend", otherwise "Absent".
        var leoToday = HomeToday.WeekdayKey(HomeToday.Date) is null ? "Closed · Weekend" : "Absent";
        await Harness.WaitUntil(() => home.Today is { Name: "Leo Thompson" } t && t.PillTitle == leoToday);

        // Notifications open over home; Back must return to the very same home instance, not a new
        // one.
        home.OpenNotificationsCommand.Execute(null);
        var notes = Assert.IsType<ParentNotificationsPageViewModel>(shell.CurrentPage);
        await Harness.WaitUntil(() => notes.Loaded);
        Assert.Equal(["New photos", "Support replied", "Spring term dates"], notes.Rows.Select(r => r.Title));
        Assert.True(notes.CanMarkAll);
        shell.Back();
        await Harness.WaitUntil(() => shell.CurrentPage == home);

        // Switching back to Ava reloads her tiles, so the wait also requires the coming tile
        // before it is opened.
        home.Chips[0].SelectCommand.Execute(null);
        await Harness.WaitUntil(() => home.Today?.Name == "Ava Thompson"
            && home.LeftTiles.Concat(home.RightTiles).OfType<ComingTile>().Any());
        var coming = home.LeftTiles.Concat(home.RightTiles).OfType<ComingTile>().Single();
        // The coming tile's command opens the term dates page in the shell.
        coming.OpenCommand!.Execute(null);
        var dates = Assert.IsType<TermDatesPageViewModel>(shell.CurrentPage);
        await Harness.WaitUntil(() => dates.Groups.Count > 0);
        Assert.True(dates.HasNext);
        Assert.Contains(dates.Groups.SelectMany(g => g.Rows), r => r.Label == "Autumn term" && r.IsTerm);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task Parent_children_cards_show_attendance_the_note_prompt_and_reports_to_read()
    {
        await Harness.SignInAsync("parent");
        var shell = new ShellViewModel();
        var home = Assert.IsType<ParentHomePageViewModel>(shell.CurrentPage);
        home.OpenChildrenCommand.Execute(null);
        var cards = Assert.IsType<ParentChildrenViewModel>(shell.CurrentPage);
        await Harness.WaitUntil(() => cards.Cards.Count == 2);

        var ava = cards.Cards.Single(c => c.Name == "Ava Thompson");
        Assert.True(ava.ToneOk);
        Assert.StartsWith("Arrived at", ava.StatusTitle);
        Assert.Equal("Oak Lane", ava.Setting);
        // The prompt asks only for a child booked in today (Ava is booked on weekdays).
        Assert.Equal(HomeToday.WeekdayKey(HomeToday.Date) is not null, ava.ShowNotePrompt);
        Assert.True(ava.ShowIncidents);
        Assert.Equal("An accident report to read", ava.IncidentTitle);

        var leo = cards.Cards.Single(c => c.Name == "Leo Thompson");
        Assert.Equal("Absent today", leo.StatusTitle);
        Assert.True(leo.ShowNoteDone);
        Assert.Equal("Leo has a temperature, so he is staying at home today.", leo.NoteDoneBody);
        Assert.False(leo.ShowIncidents);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task Dashboards_refresh_live_and_show_their_cached_snapshot_with_the_stale_note_offline()
    {
        var page = await LoadedHome("staff");
        var staff = (StaffDashboardViewModel)page.Dashboard;
        // The second filter's label carries the count of children in, which the realtime steps
        // below watch move.
        Assert.Equal("In 1", staff.Filters[1].Label);
        var rows = staff.Rows.Count;
        // OnActivated starts live updates, and the test waits for the attendance table to be
        // joined before inserting, so the change is not missed; OnDeactivated in finally stops
        // them.
        page.OnActivated();
        try
        {
            await Harness.WaitUntil(() => Svc.Realtime.JoinedTables.Contains("attendance"));
            // A present afternoon mark for Leo today should raise the label to "In 2", and
            // deleting it bring it back to "In 1"; the longer timeouts allow for realtime
            // delivery.
            var mark = Db.Insert("attendance", new JsonObject
            {
                ["child_id"] = Leo, ["date"] = HomeToday.Iso, ["status"] = "present", ["time_slot"] = "pm", ["arrived_at"] = Store.Now(),
            });
            await Harness.WaitUntil(() => staff.Filters[1].Label == "In 2", 15000);
            Db.Delete("attendance", r => Store.Text(r["id"]) == Store.Text(mark["id"]));
            await Harness.WaitUntil(() => staff.Filters[1].Label == "In 1", 15000);
        }
        finally { page.OnDeactivated(); }

        // Stopped without waiting out the open realtime sockets.
        await Harness.BackendHost.StopAsync(new CancellationTokenSource(500).Token);
        try
        {
            // With the backend stopped the refresh fails, yet the dashboard keeps its cached rows
            // and shows the offline stale note; finally restarts the backend on the same address
            // for later tests.
            page.RefreshCommand.Execute(null);
            await Harness.WaitUntil(() => page.ErrorMessage is not null && !page.IsLoading);
            Assert.StartsWith("Offline: showing what was known at", staff.StaleNote);
            Assert.True(staff.HasData);
            Assert.Equal(rows, staff.Rows.Count);
        }
        finally { Harness.RestartBackend(); }
    }

    /// <summary>One <c>home</c> key: the parent home for a parent, the dashboard of the role for everyone else.</summary>
    [AvaloniaFact]
    public async Task Home_key_gives_the_parent_home_to_a_parent_and_the_role_dashboard_to_everyone_else()
    {
        // Each pass signs in as the next role, replacing the previous session before the home page
        // is created.
        foreach (var (role, type) in new[]
                 {
                     ("admin", typeof(AdminDashboardViewModel)), ("support", typeof(AdminDashboardViewModel)),
                     ("hr", typeof(HrDashboardViewModel)), ("staff", typeof(StaffDashboardViewModel)),
                     ("external", typeof(FamilyDashboardViewModel)), ("parent", typeof(ParentHomePageViewModel)),
                 })
        {
            await Harness.SignInAsync(role);
            // For most roles the home key yields a HomePageViewModel wrapping the role's
            // dashboard, for a parent the parent home itself; the ternary unwraps the first case
            // so one assertion covers both.
            var page = FeatureCatalog.Find("home")!.Create();
            Assert.IsType(type, page is HomePageViewModel h ? h.Dashboard : page);
        }
    }

    /// <summary>A home target opens a hidden page over home (Back returns) and skips one the account may not open.</summary>
    [AvaloniaFact]
    public async Task Home_targets_open_hidden_pages_over_home_and_skip_ones_the_role_may_not_open()
    {
        await Harness.SignInAsync("admin");
        var shell = new ShellViewModel();
        Assert.IsType<HomePageViewModel>(shell.CurrentPage);
        // The admin may not open the parent children page, so that target reports itself
        // unavailable.
        Assert.False(HomeTarget.Page("parent-children").IsAvailable);
        // Keys are tried in order: the unknown key is skipped and the target resolves to
        // parent-notifications.
        var target = HomeTarget.Page("no-such-page", "parent-notifications");
        Assert.Equal("parent-notifications", target.ResolvedKey);
        // Going to a target pushes the page over home, which is why the shell can then go back.
        target.Go();
        Assert.IsType<ParentNotificationsPageViewModel>(shell.CurrentPage);
        Assert.True(shell.CanGoBack);
        shell.Dispose();
    }

    [AvaloniaFact]
    public void Closed_days_and_a_childs_state_follow_the_term_dates_and_the_marks()
    {
        // One autumn term with a half-term week and one PD day.
        var terms = new List<HomeTermDate>
        {
            new() { StartDate = "2026-09-02", EndDate = "2026-12-18", HalfTermStart = "2026-10-26", HalfTermEnd = "2026-10-30", PdDays = ["2026-11-20"] },
        };
        // 14 Dec 2026 is a Monday in term, so open; 13 Dec is a Sunday, 27 Oct falls in half term,
        // 20 Nov is the PD day and 21 Dec is past the term's end.
        Assert.Null(HomeToday.ClosedReasonKey(new DateOnly(2026, 12, 14), terms));
        Assert.Equal("home.closed.weekend", HomeToday.ClosedReasonKey(new DateOnly(2026, 12, 13), terms));
        Assert.Equal("home.closed.half_term", HomeToday.ClosedReasonKey(new DateOnly(2026, 10, 27), terms));
        Assert.Equal("home.closed.pd_day", HomeToday.ClosedReasonKey(new DateOnly(2026, 11, 20), terms));
        Assert.Equal("home.closed.holiday", HomeToday.ClosedReasonKey(new DateOnly(2026, 12, 21), terms));
        // With no term dates only weekends close, so Monday 21 Dec is open.
        Assert.Null(HomeToday.ClosedReasonKey(new DateOnly(2026, 12, 21), null));

        // The schedule books Monday mornings only, so Monday is a due day and Tuesday is not.
        var child = new ZalvoVo.Desktop.Models.HubChild
        {
            Id = "c", DisplayName = "Ava Thompson",
            Schedule = System.Text.Json.JsonDocument.Parse("""{"mon":{"am":true,"pm":false}}""").RootElement,
        };
        var monday = new DateOnly(2026, 12, 14);
        MyChildMark Mark(string status) => new() { ChildId = "c", Status = status };
        // A late mark beside a present one gives Late; present beside absent gives In; absent
        // alone gives Absent.
        Assert.Equal(DayState.Late, ChildDay.Of(child, [Mark("present"), Mark("late")], monday, false).State);
        Assert.Equal(DayState.In, ChildDay.Of(child, [Mark("present"), Mark("absent")], monday, false).State);
        Assert.Equal(DayState.Absent, ChildDay.Of(child, [Mark("absent")], monday, false).State);
        // The closed flag gives Closed even on a booked day; with no marks a booked day is
        // Expected and an unbooked one NotDue.
        Assert.Equal(DayState.Closed, ChildDay.Of(child, [], monday, true).State);
        Assert.Equal(DayState.Expected, ChildDay.Of(child, [], monday, false).State);
        Assert.Equal(DayState.NotDue, ChildDay.Of(child, [], monday.AddDays(1), false).State);
    }

    /// <summary>The home views, the parent pages and the children cards open with no binding error.</summary>
    [AvaloniaFact]
    public async Task Home_views_bind_without_errors()
    {
        var admin = await LoadedHome("admin");
        // Design data fills the dashboards with sample content, panic for the admin and normal for
        // the others, so those sections are shown and their bindings run.
        admin.Dashboard.ApplyDesignData("panic");
        var screens = new List<object> { admin };
        foreach (HomeDashboard d in new HomeDashboard[]
                 { new HrDashboardViewModel(), new StaffDashboardViewModel(), new FamilyDashboardViewModel(false), new FamilyDashboardViewModel(true) })
        {
            d.ApplyDesignData("normal");
            screens.Add(d);
        }

        await Harness.SignInAsync("parent");
        var home = new ParentHomePageViewModel();
        var notes = new ParentNotificationsPageViewModel();
        var cards = new ParentChildrenViewModel();
        // A loaded child store for Ava is needed to build the term dates page, which takes the
        // store as input.
        var store = new PChildStore(new PChild { Id = Ava, DisplayName = "Ava Thompson", BrandId = "10000000-0000-4000-8000-000000000001" });
        await Task.WhenAll(home.EnsureLoadedAsync(), notes.EnsureLoadedAsync(), cards.EnsureLoadedAsync(), store.LoadAsync());
        var dates = new TermDatesPageViewModel(store);
        await dates.EnsureLoadedAsync();
        screens.AddRange([home, notes, cards, dates]);

        // Clears the errors logged while loading, so only those raised by showing the views are
        // counted.
        Harness.TakeBindingErrors();
        foreach (var vm in screens)
        {
            // Each screen gets its own window; running the UI jobs after Show lets templates and
            // bindings apply before the window closes.
            var window = new Window { Content = vm, Width = 1200, Height = 900 };
            window.Show();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.Close();
        }
        var errors = Harness.TakeBindingErrors();
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }
}
