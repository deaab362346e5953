/*
 * Tests the attendance, absence, pay and my-children pages against the in-process backend from
 * Harness. Each test signs in under a role and drives the view models directly rather than through
 * a shell. Tests that change shared seeded rows, such as an attendance mark, the window settings,
 * a pay rate or an absence request, put them back in finally blocks, because every test reads the
 * same Store. Pages behind the re-authentication prompt load through Unlocked, which answers the
 * prompt on a temporary window; the others load through Loaded. Rule tests check window
 * validation, absence-row flags and PayMaths arithmetic, and the last test renders each page
 * headlessly and fails on any binding error.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Security;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Features.Admin.Attendance;
using ZalvoVo.Desktop.Features.Admin.StaffAttendance;
using ZalvoVo.Desktop.Features.Hr.Absence;
using ZalvoVo.Desktop.Features.Hr.Pay;
using ZalvoVo.Desktop.Features.Staff.Absence;
using ZalvoVo.Desktop.Features.Staff.MyChildren;
using ZalvoVo.Desktop.Features.Staff.Pay;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Tests;

public class HrAttendanceTests
{
    /// <summary>
    /// Seeded ids the tests match rows against: Staff is the staff_id of absence requests and the
    /// user_id of a salary setting, BrightMeadows is compared with brand row ids, and Isla is
    /// written as an attendance child_id.
    /// </summary>
    private const string Hr = "30000000-0000-4000-8000-000000000003";
    private const string Staff = "30000000-0000-4000-8000-000000000004";
    private const string BrightMeadows = "10000000-0000-4000-8000-000000000002";
    private const string Isla = "40000000-0000-4000-8000-000000000005";
    /// <summary>
    /// Registered for the signed-in user and typed into the re-auth prompt, so both sides hold the
    /// same value.
    /// </summary>
    private const string Passphrase = "a long test passphrase";

    /// <summary>
    /// The harness backend's row store, which tests read and write directly to seed data and check
    /// what a page saved.
    /// </summary>
    private static Store Store => Harness.Backend.Store;

    /// <summary>
    /// Signs in under the role and returns the fake shell, which records the pages a view model
    /// asks to open (read through ui.Opened in the my-children test).
    /// </summary>
    private static Task<Harness.FakeShell> AsAsync(string role) => Harness.SignInWithFakeShellAsync(role);

    /// <summary>Loads a page behind the re-auth prompt: the prompt shows on a window and is answered with the passphrase.</summary>
    private static async Task<T> Unlocked<T>(T page) where T : PageViewModel
    {
        // Registered before the load starts, so it is already in place when the prompt is answered
        // below.
        PassphraseStore.Set(Svc.Auth.UserId!, Passphrase);
        var window = new Window { Width = 1000, Height = 700 };
        window.Show();
        // The prompt shows on the window's overlay layer, so the service needs a shown window to
        // attach to before the load can raise it.
        Svc.Reauth.AttachTo(window);
        // Looks for a ReauthPromptView among the window's overlay children and returns its view
        // model, or null while no prompt is showing.
        ReauthPromptViewModel? Prompt() => OverlayLayer.GetOverlayLayer(window)?.Children
            .OfType<ReauthPromptView>().FirstOrDefault()?.DataContext as ReauthPromptViewModel;
        // Started without awaiting, because the load may be held until the prompt is answered and
        // awaiting here would never return.
        var load = page.EnsureLoadedAsync();
        // Ends on whichever comes first: the page loading without needing re-auth, or the prompt
        // appearing.
        await Harness.WaitUntil(() => load.IsCompleted || Prompt() is not null);
        // Only answered when the prompt actually appeared; a page that loaded without it skips
        // straight to the final wait.
        if (Prompt() is { } prompt)
        {
            prompt.Passphrase = Passphrase;
            prompt.SubmitCommand.Execute(null);
        }
        // The load resumes after the submission, and the page is only returned once it has
        // finished and the window is closed.
        await Harness.WaitUntil(() => load.IsCompleted);
        window.Close();
        return page;
    }

    /// <summary>
    /// For pages that load without the re-auth prompt.
    /// </summary>
    private static async Task<T> Loaded<T>(T page) where T : PageViewModel
    {
        await page.EnsureLoadedAsync();
        return page;
    }

    /// <summary>
    /// Today plus the offset as an invariant yyyy-MM-dd string, the form stored in date columns;
    /// Day(40) is forty days ahead.
    /// </summary>
    private static string Day(int offset) => DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// DayOfWeek counts Sunday as 0, so adding 6 modulo 7 gives days since Monday: on a Wednesday
    /// (3) that is 2, on a Sunday (0) it is 6, stepping back to this week's Monday.
    /// </summary>
    private static DateTime Monday => DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));

    // ----- 1. admin attendance ---------------------------------------------------------------

    [AvaloniaFact]
    public async Task Admin_attendance_shows_ratio_breaches_and_saves_and_resets_the_windows()
    {
        // The inserted mark is removed and the cloned window settings written back in finally,
        // whatever the asserts do.
        await AsAsync("admin");
        // A Bright Meadows child in on Monday afternoon with none of its staff: a breach.
        var mark = Store.Insert("attendance", new JsonObject
        {
            ["child_id"] = Isla, ["date"] = Monday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["status"] = "present", ["time_slot"] = "pm",
        });
        // Deep-cloned so the copy is detached from the store's node and still holds the old values
        // after Save overwrites the setting.
        var saved = Store.Find("system_settings", "key", "attendance_windows")!["value"]!.DeepClone();
        try
        {
            var page = await Loaded(new AdminAttendanceViewModel());
            // Two brands and five weekday headers, one per day from Monday to Friday.
            Assert.Equal(2, page.BrandRows.Count);
            Assert.Equal(5, page.DayHeaders.Count);
            var meadows = page.BrandRows.Single(b => b.Id == BrightMeadows);
            // The Monday afternoon cell of the brand with the inserted mark is a breach, which
            // also raises the page-level HasBreaches flag.
            Assert.True(meadows.Mon.Pm.IsBreach);
            Assert.True(page.HasBreaches);
            Assert.False(page.UsingDefaults);
            // Window rows come in the day's order, with arrival before departure for each session.
            Assert.Equal(["morning_arrival", "morning_departure", "afternoon_arrival", "afternoon_departure"], page.WindowRows.Select(w => w.Key));
            Assert.Equal("07:30", page.WindowRows[0].Start);

            // A single-digit hour fails validation and disables Save; the zero-padded 07:45 clears
            // the error and re-enables it.
            page.WindowRows[0].Start = "7:45";
            Assert.True(page.HasValidationError);
            Assert.False(page.SaveCommand.CanExecute(null));
            page.WindowRows[0].Start = "07:45";
            Assert.False(page.HasValidationError);
            Assert.True(page.SaveCommand.CanExecute(null));
            await page.SaveCommand.ExecuteAsync(null);
            // Save writes the setting's value keyed by window key and then start or end.
            Assert.Equal("07:45", (string?)Store.Find("system_settings", "key", "attendance_windows")!["value"]!["morning_arrival"]!["start"]);
            // Straight after a save nothing differs from the stored windows, so reset is off;
            // editing the fourth window's end turns it on, and reset puts back its saved 18:00.
            Assert.False(page.CanReset);

            page.WindowRows[3].End = "18:30";
            Assert.True(page.CanReset);
            page.ResetCommand.Execute(null);
            Assert.Equal("18:00", page.WindowRows[3].End);
        }
        finally
        {
            // Matched by the id the store generated on insert, so only this test's mark is
            // removed.
            Store.Delete("attendance", r => Store.Text(r["id"]) == Store.Text(mark["id"]));
            Store.Update("system_settings", r => Store.Text(r["key"]) == "attendance_windows", new JsonObject { ["value"] = saved });
        }
    }

    // ----- 2. staff attendance ---------------------------------------------------------------

    [AvaloniaFact]
    public async Task Staff_attendance_shows_the_day_and_week_filters_and_exports_a_csv()
    {
        // HR is the role signed in for the staff attendance page.
        await AsAsync("hr");
        var page = await Loaded(new StaffAttendanceViewModel());
        // A seeded staff row is signed in today, so the day view shows it on site.
        var sky = page.DayRows.Single(r => r.Name == "Sky Staff");
        Assert.True(sky.OnSite);
        // Checked as a lower bound, not an exact count.
        Assert.True(page.SignedInCount >= 2);
        Assert.True(page.RosterAvailable);

        // A lowercase query narrows the day rows to one name; clearing the search restores them
        // before the week view is shown.
        page.Query = "harper";
        Assert.Equal(["Harper Reed"], page.DayRows.Select(r => r.Name));
        page.ClearSearchCommand.Execute(null);

        page.ShowWeekViewCommand.Execute(null);
        Assert.True(page.ShowWeekTable);
        Assert.Contains(page.WeekRows, r => r.Name == "Sky Staff");

        // The CSV is written to the effective downloads folder under a name carrying this week's
        // Monday in invariant yyyy-MM-dd form.
        await page.ExportCsvCommand.ExecuteAsync(null);
        var monday = DateOnly.FromDateTime(Monday).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var file = Path.Combine(Svc.Settings.EffectiveDownloadsFolder, $"staff-attendance-{monday}.csv");
        var lines = File.ReadAllLines(file);
        // A leading byte-order mark is stripped before the header is compared.
        Assert.Equal("Date,Name,Session,Status,Arrived,Left,Minutes worked", lines[0].TrimStart('\uFEFF'));
        // Each data row starts with the date and then the name, so a seeded person's morning row
        // contains ",name,AM,".
        Assert.Contains(lines, l => l.Contains(",Sky Staff,AM,"));
    }

    // ----- 3. absence approvals --------------------------------------------------------------

    [AvaloniaFact]
    public async Task Absence_approvals_decide_a_request_the_requester_reads_and_an_admin_deletes()
    {
        // A random eight-character suffix makes the reason unique so this request can be found
        // apart from seeded ones.
        var reason = "Approval test " + Guid.NewGuid().ToString("N")[..8];
        // Inserted straight into the store as pending, forty days ahead, for the Staff account.
        var row = Store.Insert("absence_requests", new JsonObject
        {
            ["staff_id"] = Staff, ["type"] = "other", ["status"] = "pending", ["start_date"] = Day(40), ["end_date"] = Day(40), ["reason"] = reason,
        });
        var id = Store.Text(row["id"]);

        var ui = await AsAsync("hr");
        var page = await Loaded(new HrAbsenceViewModel());
        // Checked before deciding because the same view model is later used by an admin to delete.
        Assert.True(page.CanDelete);   // HR is an admin-type role: it may delete too
        var pending = page.Pending.Single(p => p.Id == id);
        Assert.Equal("Sky Staff", pending.Name);
        // The first press carries no note, so the row reports an error and stays pending.
        await page.ApproveWithGuidanceCommand.ExecuteAsync(pending);
        Assert.True(pending.HasError);   // guidance needs a note
        pending.Note = "Please swap your Friday rota first.";
        await page.ApproveWithGuidanceCommand.ExecuteAsync(pending);
        Assert.DoesNotContain(page.Pending, p => p.Id == id);
        Assert.Contains(page.History, h => h.Id == id && h.IsApproved);
        // Approving pushes a notice to the requester, found in the harness outbox by kind,
        // recipient and text.
        Assert.Contains(Harness.Backend.Outbox.Messages, m => m.Kind == "push" && m.To == "staff@nursery.test" && m.Text.Contains("approved with guidance"));

        await AsAsync("staff");
        // The requester reads the request through the API, filtered to its own staff_id, newest
        // first.
        var mine = await Svc.Api.GetAsync<List<AbsenceRequest>>($"absence_requests?select=*&staff_id=eq.{Staff}&order=start_date.desc&limit=200");
        // An AbsenceRow built from the fetched request with a no-op callback yields the labels the
        // staff page would show.
        var seen = new AbsenceRow(mine.ValueOrDefault!.Single(r => r.Id == id), _ => Task.CompletedTask);
        Assert.Equal("Approved with guidance", seen.StatusLabel);
        Assert.Equal("Please swap your Friday rota first.", seen.Guidance);

        await AsAsync("admin");
        var admin = await Loaded(new HrAbsenceViewModel());
        Assert.True(admin.CanDelete);
        // Deleting removes the row both from the store and from the page's history list.
        await admin.DeleteCommand.ExecuteAsync(admin.History.Single(h => h.Id == id));
        Assert.Null(Store.Find("absence_requests", "id", id));
        Assert.DoesNotContain(admin.History, h => h.Id == id);
    }

    // ----- 4. HR pay -------------------------------------------------------------------------

    [AvaloniaFact]
    public async Task Hr_pay_lists_staff_by_brand_and_saves_a_persons_pay()
    {
        await AsAsync("hr");
        // Pay sits behind re-auth, so the page is loaded through Unlocked.
        var page = await Unlocked(new HrPayViewModel());
        Assert.False(page.IsLocked);
        Assert.Contains(page.Rows, r => r.Name == "Jo Meadow" && r.BrandName == "Bright Meadows");
        // A seeded account with no pay settings is listed and flagged as not set up instead of
        // being left out.
        Assert.Contains(page.Rows, r => r.Name == "Alex Admin" && r.IsNotSetUp);
        var sky = page.Rows.Single(r => r.Name == "Sky Staff");
        Assert.Equal("Little Acorns", sky.BrandName);
        Assert.True(sky.IsHourly);

        // Selecting a row loads its adjustments asynchronously; the wait ends once loading stops
        // and at least one has arrived.
        page.SelectedRow = sky;
        await Harness.WaitUntil(() => !page.AdjLoading && page.Adjustments.Count > 0);
        Assert.Contains(page.Adjustments, a => a.Reason == "Holiday pay top-up" && a.IsCredit);

        // Editing prefills the rate with two decimals.
        page.EditCommand.Execute(null);
        Assert.Equal("12.60", page.EditRate);
        page.EditRate = "13.10";
        // Saved before the try so the finally only restores the seeded 12.6 once a save has been
        // attempted.
        await page.SaveCommand.ExecuteAsync(null);
        try
        {
            Assert.False(page.IsEditing);
            Assert.Equal(13.1, (double)Store.Find("staff_salary_settings", "user_id", Staff)!["pay_rate"]!);
            // The row's label picks up the new rate without a reload.
            Assert.Equal("£13.10 / hour", sky.RateLabel);
        }
        finally
        {
            // Puts back the seeded hourly rate, which the my-pay test expects as 12.60.
            Store.Update("staff_salary_settings", r => Store.Text(r["user_id"]) == Staff, new JsonObject { ["pay_rate"] = 12.6 });
        }
    }

    // ----- 5. my absence ---------------------------------------------------------------------

    [AvaloniaFact]
    public async Task My_absence_files_a_request_that_notifies_hr_and_waits_for_an_answer()
    {
        var ui = await AsAsync("staff");
        // My absence sits behind re-auth, so the page is loaded through Unlocked.
        var page = await Unlocked(new MyAbsenceViewModel());
        Assert.False(page.IsLocked);
        // The seeded history includes a denied request that carries guidance.
        Assert.Contains(page.Requests, r => r.IsDenied && r.HasGuidance);

        // A kind is chosen through its own Select command, which sets the page's SelectedKind.
        page.Kinds.Single(k => k.Kind == AbsenceKind.Holiday).Select.Execute(null);
        page.StartDate = DateTime.Today.AddDays(50);
        page.EndDate = DateTime.Today.AddDays(51);
        // A reason this short is refused, leaving a form error and no stored row.
        page.Reason = "Short";
        await page.SubmitCommand.ExecuteAsync(null);
        Assert.NotNull(page.FormError);

        // A long reason passes the length rule; the GUID suffix lets the stored row be found
        // uniquely.
        var reason = "My brother's wedding in Cardiff: two days to travel there and back with the family. " + Guid.NewGuid().ToString("N");
        page.Reason = reason;
        // Counted before submitting so a new notice to HR can be detected.
        var pushes = Harness.Backend.Outbox.Messages.Count(m => m.To == "hr@nursery.test");
        await page.SubmitCommand.ExecuteAsync(null);
        Assert.Null(page.FormError);
        var stored = Store.Where("absence_requests", r => Store.Text(r["reason"]) == reason).Single();
        try
        {
            Assert.Equal(Day(50), Store.Text(stored["start_date"]));
            Assert.Equal("holiday", Store.Text(stored["type"]));
            // The notice may arrive after submit returns, so the test waits for the count to grow.
            await Harness.WaitUntil(() => Harness.Backend.Outbox.Messages.Count(m => m.To == "hr@nursery.test") > pushes);
            var row = page.Requests.Single(r => r.Id == Store.Text(stored["id"]));
            Assert.True(row.IsPending);
            // A staff member sees the ask-HR hint on a pending request but cannot cancel it.
            Assert.True(row.ShowAskHr);
            Assert.False(row.CanCancel);
            Assert.Null(page.SelectedKind);   // the form emptied
        }
        finally
        {
            // Matched by the unique reason, so only this test's request is removed.
            Store.Delete("absence_requests", r => Store.Text(r["reason"]) == reason);
        }
    }

    // ----- 6. my children --------------------------------------------------------------------

    [AvaloniaFact]
    public async Task My_children_shows_todays_marks_and_alerts_filters_and_opens_a_record()
    {
        var ui = await AsAsync("staff");
        // Staff see the children they look after; today's marks are read when the page loads.
        var page = await Loaded(new MyChildrenViewModel());
        // Today's marks (seeded by the home area): Ava in, Leo absent, Mia late.
        var ava = page.Cards.Single(c => c.Name == "Ava Thompson");
        Assert.True(ava.IsIn && ava.IsOk && ava.HasAllergies);
        Assert.StartsWith("In at", ava.StatusText);
        var leo = page.Cards.Single(c => c.Name == "Leo Thompson");
        Assert.True(leo.IsErr && leo.HasMedication);
        Assert.True(page.Cards.Single(c => c.Name == "Mia Patel").IsWarn);

        // The in-today filter keeps children marked in and drops the absent one; the alerts filter
        // keeps only children with allergies or medication.
        page.SetFilterCommand.Execute(MyChildrenFilter.InToday);
        Assert.Contains("Ava Thompson", page.Cards.Select(c => c.Name));
        Assert.DoesNotContain("Leo Thompson", page.Cards.Select(c => c.Name));
        page.SetFilterCommand.Execute(MyChildrenFilter.Alerts);
        Assert.All(page.Cards, c => Assert.True(c.HasAllergies || c.HasMedication));
        Assert.Contains("Leo Thompson", page.Cards.Select(c => c.Name));
        page.SetFilterCommand.Execute(MyChildrenFilter.All);
        // Search goes back to the full list first, so the filter does not hide the match.
        page.Search = "mia";
        Assert.Single(page.Cards);

        // With one card left, OpenOnlyMatch asks the shell to open the child-record page with that
        // child's id as its parameter.
        page.OpenOnlyMatchCommand.Execute(null);
        Assert.Equal(("child-record", (object?)"40000000-0000-4000-8000-000000000003"), ui.Opened.Single());
    }

    // ----- 7. my pay -------------------------------------------------------------------------

    [AvaloniaFact]
    public async Task My_pay_shows_the_basis_this_months_breakdown_adjustments_and_payday()
    {
        await AsAsync("staff");
        // My pay sits behind re-auth, so the page is loaded through Unlocked.
        var page = await Unlocked(new MyPayPageViewModel());
        Assert.True(page.ShowContent);
        Assert.Equal("Hourly rate", page.BasisText);
        Assert.Equal("£12.60", page.RateText);
        Assert.Equal(3, page.Adjustments.Count);
        Assert.True(page.HasEstimate);
        Assert.Equal("Estimated total", page.Breakdown[^1].Label);
        // The same call the page makes, with payout day 28, so the test and page agree on today's
        // payday.
        var payday = PayMaths.NextPayday(Formats.Today, 28);
        Assert.Equal(Formats.DayMonth(payday), page.PaydayText);
        // This month's two lines count towards the estimate only when the payday falls this month.
        var expected = PayMaths.BasePay(new PaySettingsRow { PayType = "hourly", PayRate = 12.6, HoursPerDay = 7.5, DaysPerWeek = 4 },
            new DateTime(payday.Year, payday.Month, 1))!.Value + (payday.Month == Formats.Today.Month ? 75.6 - 18 : 0);
        // The expected total uses the seeded hourly pay settings (12.60 an hour, 7.5 hours a day,
        // 4 days a week) for the payday's month, plus 75.6 − 18 = 57.6 from this month's two lines
        // when the payday falls in the current month.
        Assert.Equal(PayMaths.Money(expected), page.EstimateText);
    }

    // ----- rules -----------------------------------------------------------------------------

    private static List<WindowRow> Windows(params (string Start, string End)[] times)
        => times.Select((t, i) => new WindowRow($"w{i}", $"w{i}", $"w{i}", t.Start, t.End, i % 2 == 0)).ToList();

    /// <summary>
    /// Windows builds one WindowRow per pair, keyed w0, w1 and so on, with the last flag true at
    /// even positions.
    /// </summary>
    [AvaloniaFact]
    public void Attendance_windows_need_hh_mm_times_that_open_before_they_close_in_the_days_order()
    {
        Harness.InitApp();
        // Valid: each window is hh:mm, opens before it closes, and opens no earlier than the
        // previous one ends.
        Assert.Null(AdminAttendanceViewModel.Validate(Windows(("07:30", "09:30"), ("11:30", "12:30"), ("12:30", "13:30"), ("15:00", "18:00"))));
        // Rejected in turn: a single-digit hour, an end of 24:00, a window that opens and closes
        // at the same time, and a window opening before the previous one closes.
        Assert.NotNull(AdminAttendanceViewModel.Validate(Windows(("7:30", "09:30"), ("11:30", "12:30"))));
        Assert.NotNull(AdminAttendanceViewModel.Validate(Windows(("07:30", "24:00"), ("11:30", "12:30"))));
        Assert.NotNull(AdminAttendanceViewModel.Validate(Windows(("09:30", "09:30"), ("11:30", "12:30"))));
        Assert.NotNull(AdminAttendanceViewModel.Validate(Windows(("07:30", "09:30"), ("07:00", "12:30"))));
    }

    [AvaloniaFact]
    public async Task A_pending_request_asks_staff_to_go_to_hr_and_offers_an_admin_cancel()
    {
        // Each call builds a fresh row, so its flags reflect whoever is signed in at that moment.
        AbsenceRow Row(string status) => new(new AbsenceRequest { Id = "x", Status = status, Type = "holiday", StartDate = Day(3) }, _ => Task.CompletedTask);

        // Staff get the ask-HR hint on a pending request and no cancel; an admin gets cancel and
        // no hint, and only a pending request can be cancelled.
        await Harness.SignInAsync("staff");
        Assert.True(Row("pending").ShowAskHr);
        Assert.False(Row("pending").CanCancel);
        Assert.False(Row("approved").ShowAskHr);

        await Harness.SignInAsync("admin");
        Assert.True(Row("pending").CanCancel);
        Assert.False(Row("pending").ShowAskHr);
        Assert.False(Row("denied").CanCancel);
    }

    /// <summary>
    /// Pure arithmetic with fixed dates, so this runs as a plain fact with no UI or sign-in.
    /// </summary>
    [Fact]
    public void Pay_breakdown_counts_working_days_of_the_week_and_rolls_payday_off_weekends()
    {
        var june = new DateTime(2026, 6, 1);   // 22 weekdays
        Assert.Equal(22, PayMaths.Weekdays(june));
        Assert.Equal(13, PayMaths.WorkingDays(june, 3));   // 22 × 3/5 = 13.2
        // A salary is paid as its monthly rate, whatever the number of weekdays.
        Assert.Equal(2000, PayMaths.BasePay(new PaySettingsRow { PayType = "salary", PayRate = 2000 }, june));
        // Daily pay is the daily rate times working days: 105 × 13 = 1365.
        Assert.Equal(105 * 13, PayMaths.BasePay(new PaySettingsRow { PayType = "daily", DailyRate = 105, DaysPerWeek = 3 }, june));
        // With no days per week, hourly pay counts every weekday: 12 × 7.5 × 22 = 1980.
        Assert.Equal(12 * 7.5 * 22, PayMaths.BasePay(new PaySettingsRow { PayType = "hourly", PayRate = 12, HoursPerDay = 7.5 }, june));
        // Without hours per day there is no hourly base pay, so the result is null.
        Assert.Null(PayMaths.BasePay(new PaySettingsRow { PayType = "hourly", PayRate = 12 }, june));
        // 28 June 2026 is a Sunday: paid on Friday the 26th; after it, next month's 28th (a Tuesday).
        Assert.Equal(new DateTime(2026, 6, 26), PayMaths.NextPayday(new DateTime(2026, 6, 10), 28));
        Assert.Equal(new DateTime(2026, 7, 28), PayMaths.NextPayday(new DateTime(2026, 6, 27), 28));
        // The payout day is read from a JSON object's day property.
        Assert.Equal(28, PayMaths.PayoutDay(System.Text.Json.JsonDocument.Parse("{\"day\":28}").RootElement));
    }

    // ----- views -----------------------------------------------------------------------------

    /// <summary>Each page's view opens with its loaded data and no binding error.</summary>
    [AvaloniaFact]
    public async Task Attendance_and_hr_views_bind_without_errors()
    {
        await AsAsync("admin");
        // Kept in its own variable so its week view can be switched on and shown a second time.
        var staffAttendance = await Loaded(new StaffAttendanceViewModel());
        var pages = new List<PageViewModel>
        {
            await Loaded(new AdminAttendanceViewModel()), staffAttendance,
            await Loaded(new HrAbsenceViewModel()), await Unlocked(new HrPayViewModel()),
        };
        // Drains errors raised while loading, so only those from showing the views are counted.
        Harness.TakeBindingErrors();
        Show(pages);
        // The week table only binds once shown, so the page is displayed again in that mode.
        staffAttendance.ShowWeekViewCommand.Execute(null);
        Show([staffAttendance]);

        await AsAsync("staff");
        var mine = new List<PageViewModel>
        {
            await Unlocked(new MyAbsenceViewModel()), await Loaded(new MyChildrenViewModel()), await Unlocked(new MyPayPageViewModel()),
        };
        Show(mine);
        var errors = Harness.TakeBindingErrors();
        Assert.True(errors.Count == 0, string.Join("\n", errors));

        // Each page becomes a window's content; RunJobs runs pending dispatcher work so templates
        // and bindings resolve before the window closes.
        static void Show(IEnumerable<PageViewModel> pages)
        {
            foreach (var vm in pages)
            {
                var window = new Window { Content = vm, Width = 1300, Height = 850 };
                window.Show();
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                window.Close();
            }
        }
    }
}
