/*
 * Exercises the children list, the child record with its sections, the edit form, photos,
 * attendance, consents and the morning note against the seeded store, signing in as different
 * roles. Most tests build view models directly, wait on their asynchronous loads through the
 * harness, and check both what the view model shows and the rows in the store. Children made with
 * NewChild are tracked in a list, and Dispose deletes them and their dependent rows after each
 * test. Deleting and other guarded actions go through RunConfirmed, which answers the shell's
 * confirmation dialog and, when given a window, the passphrase prompt.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using SkiaSharp;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Security;
using ZalvoVo.Desktop.Features.Children.List;
using ZalvoVo.Desktop.Features.Children.Record;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Care;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

/// <summary>
/// xUnit builds one instance per test and calls Dispose after it, so the tracked ids only ever
/// belong to the test that just ran.
/// </summary>
public class ChildrenTests : IDisposable
{
    /// <summary>Children made by this test, removed with their rows when it ends.</summary>
    private readonly List<string> _made = [];

    public void Dispose()
    {
        // Every tracked child is removed from each table; the children table is keyed by id, and
        // the others point to it through child_id.
        foreach (var id in _made)
            foreach (var table in new[] { "children", "child_guardians", "attendance", "observations", "child_consents", "morning_notes" })
                Harness.Backend.Store.Delete(table, r => Store.Text(r[table == "children" ? "id" : "child_id"]) == id);
    }

    /// <summary>
    /// Fixed ids of seeded rows that the tests expect to find; the constant names are all these
    /// tests rely on.
    /// </summary>
    private const string Ava = "40000000-0000-4000-8000-000000000001";
    private const string Noah = "40000000-0000-4000-8000-000000000004";
    private const string Brand1 = "10000000-0000-4000-8000-000000000001";
    private const string Brand2 = "10000000-0000-4000-8000-000000000002";
    private const string Eli = "30000000-0000-4000-8000-000000000006";

    // ---- jobs ----------------------------------------------------------------------------

    [AvaloniaFact]
    public async Task Children_list_searches_filters_and_opens_a_record()
    {
        // Signing in decides which brands and actions the list offers, so it has to come before
        // any view model is built.
        await Harness.SignInAsync("admin");
        // The shell has to exist before the row's open command runs, so that the navigation lands
        // on shell.CurrentPage.
        var shell = new ShellViewModel();
        var list = await LoadListAsync();
        // This relies on the seeded data holding at least nine children and more than one brand.
        Assert.True(list.AllCount >= 9);
        Assert.Contains(list.BrandOptions, o => o.Id == Brand2);

        // A lower-case search is expected to match exactly two seeded names, so matching does not
        // depend on letter case.
        list.Search = "thompson";
        Assert.Equal(2, list.VisibleCount);
        // The search is cleared first so that only the brand filter narrows the rows checked next.
        list.Search = "";
        list.SelectedBrand = list.BrandOptions.First(o => o.Id == Brand2);
        Assert.All(Rows(list), r => Assert.Equal(Brand2, r.BrandId));
        list.ClearFiltersCommand.Execute(null);
        list.Status = StatusFilter.Inactive;
        Assert.All(Rows(list), r => Assert.False(r.IsActive));
        // Once every filter rules out all rows, the empty-match state replaces the table rather
        // than showing an empty one.
        list.Search = "no such child at all";
        Assert.True(list.ShowNoMatch);
        Assert.False(list.ShowTable);

        // Filters are reset so the Ava row is visible again before it is opened.
        list.ClearFiltersCommand.Execute(null);
        Rows(list).First(r => r.Id == Ava).OpenCommand!.Execute(null);
        var record = Assert.IsType<ChildRecordViewModel>(shell.CurrentPage);
        await record.EnsureLoadedAsync();
        Assert.Equal("Ava Thompson", record.Title);
    }

    [AvaloniaFact]
    public async Task Admin_deletes_a_child_after_confirming_and_it_stays_gone()
    {
        await Harness.SignInAsync("admin");
        var shell = new ShellViewModel();
        var id = NewChild("Delete Me");
        var list = await LoadListAsync();
        var window = ReauthWindow();

        // The delete command is started and left waiting on the confirmation dialog; RunConfirmed
        // answers it and the passphrase prompt, then awaits the command.
        await RunConfirmed(shell, window, Rows(list).First(r => r.Id == id).DeleteCommand!.ExecuteAsync(null));

        // The deletion is checked in three places: the list already loaded, the store, and a
        // freshly loaded list.
        Assert.DoesNotContain(list.Rows.Cast<ChildRow>(), r => r.Id == id);
        Assert.Null(Harness.Backend.Store.Find("children", "id", id));
        Assert.DoesNotContain(Rows(await LoadListAsync()), r => r.Id == id);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Child_record_shows_header_alerts_guardians_and_sections()
    {
        await Harness.SignInAsync("admin");
        var record = await OpenRecordAsync("40000000-0000-4000-8000-000000000011"); // Oscar Green

        // Each assertion below relies on the seeded data for this child: consent, group, birthday,
        // schedule, sibling, allergy, medication and guardian.
        Assert.True(record.HasRecord);
        Assert.True(record.ConsentOk);
        Assert.Equal("Little Acorns · Oak Lane", record.GroupName);
        Assert.Contains("14 June", record.AgeLabel);
        Assert.True(record.HasSchedule);
        Assert.Contains("Ruby Fletcher", record.SiblingText);
        Assert.True(record.HasAllergy);
        Assert.Contains("Peanuts", record.AllergyText);
        Assert.True(record.HasMedication);
        // The attendance strip comes from the child's timetable: the first day has a morning
        // session and the fourth does not.
        Assert.True(record.AttendsDays[0].Am && !record.AttendsDays[3].Am);
        Assert.Contains(record.Guardians, g => g.Name == "Nia Newparent");
        Assert.Contains(record.MainSections, s => s.Content is AttendanceSectionViewModel);
        Assert.Contains(record.MainSections, s => s.Content is ConsentsSectionViewModel);
        Assert.Contains(record.SideSections, s => s.Content is FoodDrinkSectionViewModel);
        Assert.Contains(record.SideSections, s => s.Content is DailyRecordSectionViewModel);
    }

    [AvaloniaFact]
    public async Task Editing_a_child_saves_and_the_record_and_list_show_it()
    {
        await Harness.SignInAsync("admin");
        var id = NewChild("Edit Me");
        var record = await OpenRecordAsync(id);

        // EditCommand opens the edit form in record.Editor rather than navigating away from the
        // record.
        record.EditCommand.Execute(null);
        var editor = Assert.IsType<ChildEditViewModel>(record.Editor);
        editor.IsInitials = true;
        editor.FirstInitials = "Z";
        editor.LastInitials = "Q";
        editor.IsInactive = true;
        editor.Days[0].Pm = false;
        editor.SelectedBrand = editor.Brands.First(b => b.Id == Brand2);
        editor.SelectedLocation = editor.Locations.First(l => l.Name == "Riverside");
        // Candidate staff for the guardian list load asynchronously, so the test waits for the Eli
        // entry before picking it.
        await Harness.WaitUntil(() => editor.Results.Any(r => r.UserId == Eli));
        editor.Results.First(r => r.UserId == Eli).Picked = true;
        // Saving closes the editor and reloads the record in the background, which is why the next
        // step polls instead of asserting at once.
        await editor.SaveCommand.ExecuteAsync(null);

        // In initials mode the title is made of the two initials joined by a space, so two
        // single-letter initials give a three-character title.
        await Harness.WaitUntil(() => record.Editor is null && record.HasRecord && record.Title == "Z Q");
        var row = Harness.Backend.Store.Find("children", "id", id)!;
        Assert.Equal("initials", Store.Text(row["name_mode"]));
        Assert.Equal("inactive", Store.Text(row["status"]));
        Assert.Equal(Brand2, Store.Text(row["brand_id"]));
        Assert.Equal("20000000-0000-4000-8000-000000000003", Store.Text(row["location_id"]));
        // The first entry of editor.Days maps to the stored mon key, so clearing its afternoon
        // shows up as pm false there.
        Assert.Equal("false", Store.Text(row["schedule"]!["mon"]!["pm"]));
        // Picking a staff member from the results has to add them to the record as an external
        // guardian.
        Assert.Contains(record.Guardians, g => g.IsExternal);

        var list = await LoadListAsync();
        // The edit made the child inactive, so the status filter is widened to All before the row
        // is looked up.
        list.Status = StatusFilter.All;
        Assert.Equal("Z Q", Rows(list).First(r => r.Id == id).Name);
    }

    [AvaloniaFact]
    public async Task Setting_and_removing_a_photo_stores_and_serves_it()
    {
        await Harness.SignInAsync("admin");
        var shell = new ShellViewModel();
        var id = NewChild("Photo Me");
        var record = await OpenRecordAsync(id);

        // The bytes passed in are a PNG; the stored file is expected to have been re-encoded, and
        // its URL is read back from the row.
        await record.SetPhotoBytesAsync(Png());
        await Harness.WaitUntil(() => record.HasPhoto);
        var url = Store.Text(Harness.Backend.Store.Find("children", "id", id)!["photo_url"])!;
        // The photo URL is served over plain HTTP, so the bytes are fetched exactly as a client
        // would fetch them.
        using (var http = new HttpClient())
            Assert.Equal(0xFF, (await http.GetByteArrayAsync(url))[0]);   // a JPEG, as ChildPhoto encodes
        var list = await LoadListAsync();
        var listed = Rows(list).First(r => r.Id == id);
        // List rows load their photo after the list itself, so this is polled.
        await Harness.WaitUntil(() => listed.HasPhoto);

        // Removing a photo asks only for confirmation, so no window is passed for the passphrase
        // prompt.
        await RunConfirmed(shell, null, record.RemovePhotoCommand.ExecuteAsync(null));
        Assert.False(record.HasPhoto);
        Assert.Null(Store.Text(Harness.Backend.Store.Find("children", "id", id)!["photo_url"]));
    }

    [AvaloniaFact]
    public async Task Attendance_day_is_marked_and_cleared_by_a_manager()
    {
        await Harness.SignInAsync("admin");
        var shell = new ShellViewModel();
        // Fixing the clock makes the chosen term and day the same on every run; the finally block
        // clears it, since the clock is static and shared by all tests.
        AttendanceClock.FixedNow = new DateTimeOffset(2026, 12, 9, 10, 0, 0, TimeSpan.Zero);
        try
        {
            var id = NewChild("Mark Me");
            // The section is only usable once the calendar is showing, so the test waits for
            // ShowCalendar.
            var section = await SectionAsync<AttendanceSectionViewModel>(await OpenRecordAsync(id), s => s.ShowCalendar);
            Assert.StartsWith("Autumn", section.SelectedTerm!.Label);
            // OfType<WeekRow> skips band rows, which have no day cells, before the days are
            // flattened.
            var day = section.Rows.OfType<WeekRow>().SelectMany(w => w.Days).First(d => d.Date == new DateOnly(2026, 12, 8));
            day.SelectCommand.Execute(null);
            Assert.True(section.CanEditSelected);

            // NewChild timetables both sessions, so marking the day present is expected to write
            // one am row and one pm row.
            await section.SetPresentCommand.ExecuteAsync(null);
            var marks = Harness.Backend.Store.Where("attendance", r => Store.Text(r["child_id"]) == id);
            // The slots are sorted so the check does not depend on the order the rows were
            // written.
            Assert.Equal(new[] { "am", "pm" }, marks.Select(m => Store.Text(m["time_slot"])!).Order().ToArray());
            Assert.All(marks, m => Assert.Equal("present", Store.Text(m["status"])));
            Assert.True(section.SelectedDay!.IsPresent);
            Assert.NotEqual("", section.WeekCaption);

            // Clearing a day asks for confirmation only, and it has to delete every mark for the
            // day from the store and from the selected day.
            await RunConfirmed(shell, null, section.ClearDayCommand.ExecuteAsync(null));
            Assert.Empty(Harness.Backend.Store.Where("attendance", r => Store.Text(r["child_id"]) == id));
            Assert.Empty(section.SelectedDay!.Marks);
        }
        finally { AttendanceClock.FixedNow = null; }
    }

    [AvaloniaFact]
    public async Task A_guardian_grants_and_withdraws_a_consent_and_staff_see_it()
    {
        await Harness.SignInAsync("parent");
        // Signed in as a guardian, the consents section is editable for their own child.
        var mine = await SectionAsync<ConsentsSectionViewModel>(await OpenRecordAsync(Ava), s => s.IsReady);
        Assert.True(mine.CanEdit);
        // Turning a switch on saves straight away with no save command, so the test polls the
        // store until the row appears.
        mine.DayToDay.First(i => i.Kind == "nappy_care").IsOn = true;
        await Harness.WaitUntil(() => Consent(Ava, "nappy_care") == "true");

        // A fresh record is opened after each sign-in so the section is built for that role; staff
        // see the answer but cannot change it.
        await Harness.SignInAsync("staff");
        var staff = await SectionAsync<ConsentsSectionViewModel>(await OpenRecordAsync(Ava), s => s.IsReady);
        Assert.False(staff.CanEdit);
        Assert.True(staff.DayToDay.First(i => i.Kind == "nappy_care").IsYes);

        await Harness.SignInAsync("parent");
        mine = await SectionAsync<ConsentsSectionViewModel>(await OpenRecordAsync(Ava), s => s.IsReady);
        mine.DayToDay.First(i => i.Kind == "nappy_care").IsOn = false;
        // Withdrawing stores granted as false rather than deleting the row, which is why the
        // helper expects the text false.
        await Harness.WaitUntil(() => Consent(Ava, "nappy_care") == "false");
    }

    [AvaloniaFact]
    public async Task A_guardian_writes_the_morning_note_and_staff_read_it()
    {
        await Harness.SignInAsync("parent");
        // A guardian who has not yet written today's note sees the form (ShowForm); staff see the
        // saved note instead.
        var form = await SectionAsync<MorningNoteSectionViewModel>(await OpenRecordAsync(Ava), s => s.IsReady);
        Assert.True(form.ShowForm);
        // These picks, together with the medicine given at home, are what the staff view later
        // shows as a heads-up with a warning chip.
        form.Sleep.Options.First(o => o.Key == "poorly").PickCommand.Execute(null);
        form.Mood.Options.First(o => o.Key == "happy").PickCommand.Execute(null);
        form.Breakfast.Options.First(o => o.Key == "yes").PickCommand.Execute(null);
        form.AtHome = "Calpol 5 ml at 7am";
        form.AnythingElse = "Teething";
        await form.SaveCommand.ExecuteAsync(null);
        Assert.True(form.StatusSaved);
        // Single also checks that saving wrote exactly one note for the child.
        var note = Harness.Backend.Store.Where("morning_notes", r => Store.Text(r["child_id"]) == Ava).Single();
        // The note is checked to carry the fixed user id expected for the signed-in guardian.
        Assert.Equal("30000000-0000-4000-8000-000000000005", Store.Text(note["written_by"]));

        await Harness.SignInAsync("staff");
        var read = await SectionAsync<MorningNoteSectionViewModel>(await OpenRecordAsync(Ava), s => s.IsReady);
        Assert.True(read.ShowNote);
        Assert.True(read.IsHeadsUp);
        Assert.Equal("Calpol 5 ml at 7am", read.GivenAtHome);
        Assert.Equal("Teething", read.NoteText);
        Assert.Contains(read.Chips, c => c.IsWarn);
    }

    [AvaloniaFact]
    public async Task Food_and_drink_and_the_daily_record_show_the_day_chosen()
    {
        await Harness.SignInAsync("staff");
        var id = NewChild("Lunch Box");
        // The day is taken relative to ObsDates.Today, so the inserted rows always fall the day
        // before whatever today is.
        var day = ObsDates.Today.AddDays(-1);
        var iso = day.ToString("yyyy-MM-dd");
        // The observation and attendance rows are written straight to the store, so the record
        // reads them on its first load.
        Harness.Backend.Store.Insert("observations", new JsonObject
        {
            ["child_id"] = id, ["staff_id"] = "30000000-0000-4000-8000-000000000004", ["date"] = iso,
            ["content"] = "Played in the sand.", ["food"] = "Fish fingers", ["drink"] = "Milk",
            ["mood_score"] = 4, ["created_at"] = iso + "T11:30:00+00:00",
        });
        Harness.Backend.Store.Insert("attendance", new JsonObject
        {
            ["child_id"] = id, ["date"] = iso, ["time_slot"] = "am", ["status"] = "present",
        });
        var record = await OpenRecordAsync(id);

        var food = await SectionAsync<FoodDrinkSectionViewModel>(record, s => s.IsReady);
        // The inserted food and drink are expected to be the only entries, grouped under a single
        // day.
        Assert.Equal(new[] { "Fish fingers" }, food.Days.Single().Foods);
        Assert.Equal(new[] { "Milk" }, food.Days.Single().Drinks);

        var daily = await SectionAsync<DailyRecordSectionViewModel>(record, s => s.HasContent);
        // The daily record opens on today, which has no entries, and stepping back one day reaches
        // the inserted rows.
        Assert.True(daily.IsDayEmpty);
        await daily.PreviousDayCommand.ExecuteAsync(null);
        Assert.Equal(day, daily.Day);
        Assert.Contains(daily.Timeline, e => e.Observation?.Excerpt == "Played in the sand.");
        // Sessions for the day load after the timeline, so they are polled; the single present
        // morning mark reads as OK.
        await Harness.WaitUntil(() => daily.HasSessions);
        Assert.True(daily.Sessions.Single().IsOk);
    }

    // ---- rules and branches --------------------------------------------------------------

    [AvaloniaFact]
    public async Task Record_not_found_and_forbidden_show_their_states()
    {
        await Harness.SignInAsync("staff");
        Assert.True((await OpenRecordAsync(Noah, sections: false)).IsNotFound);          // another brand, read directly
        // An id that matches no child at all gives the same not-found state as a child of another
        // brand.
        Assert.True((await OpenRecordAsync(Guid.NewGuid().ToString(), sections: false)).IsNotFound);

        await Harness.SignInAsync("keyworker");                                            // About Me manager of brand 2
        // This sign-in can read the brand but is barred from this child's record, which shows the
        // locked-out state and no record.
        var locked = await OpenRecordAsync(Ava, sections: false);
        Assert.True(locked.IsLockedOut);
        Assert.False(locked.HasRecord);
    }

    [AvaloniaFact]
    public async Task Staff_see_only_their_brand_and_a_child_gone_meanwhile_is_removed()
    {
        await Harness.SignInAsync("staff");
        var list = await LoadListAsync();
        // Every row a staff member sees belongs to their own brand, and the list does not offer
        // admin controls.
        Assert.All(list.Rows.Cast<ChildRow>(), r => Assert.Equal(Brand1, r.BrandId));
        Assert.False(list.IsAdmin);

        await Harness.SignInAsync("admin");
        var shell = new ShellViewModel();
        var id = NewChild("Already Gone");
        list = await LoadListAsync();
        // The row is deleted behind the loaded list's back; the delete through the list must still
        // finish and drop the row.
        Harness.Backend.Store.Delete("children", r => Store.Text(r["id"]) == id);
        var window = ReauthWindow();
        await RunConfirmed(shell, window, Rows(list).First(r => r.Id == id).DeleteCommand!.ExecuteAsync(null));
        Assert.DoesNotContain(list.Rows.Cast<ChildRow>(), r => r.Id == id);
        window.Close();
    }

    [AvaloniaFact]
    public void Edit_form_composes_each_name_mode_and_holds_back_an_incomplete_name()
    {
        // The app is initialised without a sign-in; the form is built from a local HubChild with
        // no brands or locations.
        Harness.InitApp();
        var child = new HubChild { Id = "x", FirstName = "Ana", LastName = "Lee", NameMode = "full", Guardians = [] };
        // loadCandidates false keeps the form from searching the backend for guardian candidates.
        var edit = new ChildEditViewModel(child, [], [], _ => { }, loadCandidates: false);
        edit.MiddleName = "May";
        // In full mode the preview joins first, middle and last name with spaces.
        Assert.Equal("Ana May Lee", edit.Preview);
        edit.IsDouble = true;
        edit.DoubleName = "Ruiz";
        // In double mode the middle name is dropped and the double name is joined to the last name
        // with a hyphen.
        Assert.Equal("Ana Ruiz-Lee", edit.Preview);
        edit.IsInitials = true;
        edit.FirstInitials = "a b cde";
        // Initials input is cleaned up as it is typed: spaces are removed and the result is cut to
        // four letters, so the seven-character input keeps only the first four letters.
        Assert.Equal("abcd", edit.FirstInitials);
        // While the last initials are empty the name counts as incomplete and saving is disabled.
        Assert.NotNull(edit.NameProblem);
        Assert.False(edit.SaveCommand.CanExecute(null));
        edit.LastInitials = "L";
        Assert.Null(edit.NameProblem);
        Assert.True(edit.SaveCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public void Calendar_reads_kinds_tones_half_term_and_left_early()
    {
        Harness.InitApp();
        var term = new AttendanceTermDate
        {
            Id = "t", AcademicYear = 2026, TermName = "Autumn", StartDate = "2026-09-02", EndDate = "2026-12-18",
            HalfTermStartDate = "2026-10-26", HalfTermEndDate = "2026-10-30", PdDays = ["2026-11-04"],
        };
        var today = new DateOnly(2026, 11, 11);
        // The label shows the academic year as the start year and the next year's last two digits.
        var option = new TermOption(term, today);
        Assert.Equal("Autumn term 2026/27", option.Label);
        // The timetable has only morning sessions on the first three weekdays, so other weekdays
        // count as off.
        var schedule = JsonSerializer.SerializeToElement(new { mon = new { am = true, pm = false }, tue = new { am = true, pm = false }, wed = new { am = true, pm = false } });
        var marks = new List<AttendanceMarkRow>
        {
            new() { Date = "2026-11-09", Status = "present", TimeSlot = "am", DepartedAt = new DateTimeOffset(2026, 11, 9, 10, 0, 0, TimeSpan.Zero) },
            new() { Date = "2026-11-10", Status = "absent", TimeSlot = "am" },
        };
        // Build is a pure function of the term, the marks, the timetable, today and the session
        // windows, so it needs no backend.
        var cal = AttendanceCalendar.Build(option, marks, schedule, today, AttendanceWindows.Default, null);
        DayCell On(int m, int d) => cal.Days.Single(c => c.Date == new DateOnly(2026, m, d));

        Assert.True(On(9, 1).IsBlank);                     // before the term
        Assert.True(On(11, 4).IsPd);
        // A present mark with a departure time is flagged as leaving early on top of being
        // present.
        Assert.True(On(11, 9).IsPresent && On(11, 9).LeftEarly);
        Assert.True(On(11, 10).IsAbsent);
        // A timetabled today with no mark gets its own tone rather than counting as absent.
        Assert.Equal(DayTone.NoDataToday, On(11, 11).Tone);
        Assert.True(On(11, 5).IsOff);                      // a Thursday, not timetabled
        Assert.True(On(11, 13).IsFuture);
        Assert.Contains(cal.Rows, r => r is BandRow);      // the half-term week folds into a band
        // Days inside half term are left out of the day cells altogether.
        Assert.DoesNotContain(cal.Days, c => c.Date == new DateOnly(2026, 10, 27));
        // One present and one absent mark give a rate of one half.
        Assert.Equal(0.5, cal.Totals.Rate);

        // Only the session ends are given; the morning departure window is expected to start
        // thirty minutes before the morning end, so an end at twelve gives half past eleven.
        var ends = AttendanceWindows.Parse(JsonSerializer.SerializeToElement(new { morning = new { end = "12:00" }, afternoon = new { end = "16:00" } }));
        Assert.Equal(new TimeOnly(11, 30), ends.MorningDepartureStart);
        // A setting that lacks the expected keys falls back to the shared Default instance itself,
        // not to a copy of it.
        Assert.Same(AttendanceWindows.Default, AttendanceWindows.Parse(JsonSerializer.SerializeToElement(new { morning_departure = new { start = "9:00" } })));
    }

    [AvaloniaFact]
    public void Consent_answers_read_yes_no_expired_and_unanswered()
    {
        Harness.InitApp();
        // Before any row is applied the item reads as unanswered.
        var item = new ConsentItem("outings", canEdit: false, (_, _) => { });
        Assert.True(item.IsUnanswered);
        // A grant whose expiry has passed counts as expired, and the switch shows off.
        item.Apply(new ChildConsentRow { Kind = "outings", Granted = true, ExpiresAt = "2000-01-01" });
        Assert.True(item.IsExpired);
        Assert.False(item.IsOn);
        item.Apply(new ChildConsentRow { Kind = "outings", Granted = true });
        Assert.True(item.IsYes && item.IsOn);
        // A refusal with a past expiry still reads as No, so expiry only changes how grants are
        // shown.
        item.Apply(new ChildConsentRow { Kind = "outings", Granted = false, ExpiresAt = "2000-01-01" });
        Assert.True(item.IsNo);
    }

    /// <summary>The list, the record with its sections and the edit form open with no binding error.</summary>
    [AvaloniaFact]
    public async Task Children_views_bind_without_errors()
    {
        await Harness.SignInAsync("admin");
        var list = await LoadListAsync();
        var record = await OpenRecordAsync("40000000-0000-4000-8000-000000000011");
        await SectionAsync<AttendanceSectionViewModel>(record, s => s.ShowCalendar);
        await SectionAsync<DailyRecordSectionViewModel>(record, s => s.HasContent);
        // Errors gathered by earlier steps are drained so only the windows below are judged.
        Harness.TakeBindingErrors();
        foreach (object vm in new object[] { list, record })
        {
            var window = new Window { Content = vm, Width = 1300, Height = 900 };
            window.Show();
            // Running the dispatcher jobs lets layout and bindings run before the window closes.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            if (vm == record)
            {
                // The editor is opened while the record window is shown so the edit form's
                // bindings are checked too.
                record.EditCommand.Execute(null);
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            }
            window.Close();
        }
        var errors = Harness.TakeBindingErrors();
        // On failure the message lists every binding error.
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }

    // ---- helpers -------------------------------------------------------------------------

    private static IEnumerable<ChildRow> Rows(ChildrenListViewModel list) => list.Rows.Cast<ChildRow>();

    /// <summary>
    /// Every list opened by these tests must load without an error message.
    /// </summary>
    private static async Task<ChildrenListViewModel> LoadListAsync()
    {
        var list = new ChildrenListViewModel();
        await list.EnsureLoadedAsync();
        Assert.Null(list.ErrorMessage);
        return list;
    }

    /// <summary>
    /// Records that are not found or locked out never finish loading sections, so those callers
    /// pass sections false to skip the wait.
    /// </summary>
    private static async Task<ChildRecordViewModel> OpenRecordAsync(string id, bool sections = true)
    {
        var record = new ChildRecordViewModel(id);
        await record.EnsureLoadedAsync();
        if (sections)
            await Harness.WaitUntil(() => record.MainSections.Concat(record.SideSections).All(s => !s.IsLoading));
        return record;
    }

    private static async Task<T> SectionAsync<T>(ChildRecordViewModel record, Func<T, bool> ready) where T : class
    {
        // Single makes the test fail if the record has none of this section type or has it twice.
        var section = record.MainSections.Concat(record.SideSections).Select(s => s.Content).OfType<T>().Single();
        await Harness.WaitUntil(() => ready(section));
        return section;
    }

    /// <summary>A child of brand 1 with a weekday timetable, made for one test.</summary>
    private string NewChild(string name)
    {
        // The id is tracked before the insert so that Dispose cleans it up even if a later step
        // fails.
        var id = Guid.NewGuid().ToString();
        _made.Add(id);
        // The name must have exactly two words to fill the first and last name fields; a single
        // word throws.
        var parts = name.Split(' ');
        // Each weekday gets its own clone, because a JsonNode can only belong to one parent.
        var day = new JsonObject { ["am"] = true, ["pm"] = true };
        Harness.Backend.Store.Insert("children", new JsonObject
        {
            ["id"] = id, ["brand_id"] = Brand1, ["location_id"] = "20000000-0000-4000-8000-000000000001",
            ["name_mode"] = "full", ["first_name"] = parts[0], ["last_name"] = parts[1], ["display_name"] = name,
            ["status"] = "active", ["consent_photos"] = true,
            ["schedule"] = new JsonObject { ["mon"] = day.DeepClone(), ["tue"] = day.DeepClone(), ["wed"] = day.DeepClone(), ["thu"] = day.DeepClone(), ["fri"] = day.DeepClone() },
        });
        return id;
    }

    /// <summary>
    /// Returns the stored granted text for the child and kind, null when no row exists;
    /// SingleOrDefault throws if there is more than one.
    /// </summary>
    private static string? Consent(string childId, string kind) => Store.Text(Harness.Backend.Store
        .Where("child_consents", r => Store.Text(r["child_id"]) == childId && Store.Text(r["kind"]) == kind)
        .SingleOrDefault()?["granted"]);

    private static byte[] Png()
    {
        // A small single-colour bitmap is enough for an image the app has to decode and re-encode.
        using var bmp = new SKBitmap(64, 48);
        using (var canvas = new SKCanvas(bmp)) canvas.Clear(SKColors.Teal);
        using var data = SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>A window for the re-authentication prompt, with a passphrase set for the signed-in user.</summary>
    private static Window ReauthWindow()
    {
        var window = new Window { Width = 900, Height = 700 };
        window.Show();
        // The prompt opens in this window's overlay layer, which is where RunConfirmed looks for
        // it.
        Svc.Reauth.AttachTo(window);
        // The passphrase lives in the config folder, which must exist for the app to find it.
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!);
        // The passphrase must match the one RunConfirmed types into the prompt.
        PassphraseStore.Set(Svc.Auth.UserId!, "children-test-passphrase");
        return window;
    }

    /// <summary>Answers the shell's confirmation and, when a window is given, the passphrase prompt, then awaits the action.</summary>
    private static async Task RunConfirmed(ShellViewModel shell, Window? window, Task action)
    {
        // The action was started by the caller and is waiting on the dialog, so the dialog is
        // polled for rather than expected at once.
        await Harness.WaitUntil(() => shell.Dialog is not null);
        shell.Dialog!.ConfirmCommand.Execute(null);
        if (window is not null)
        {
            ReauthPromptViewModel? prompt = null;
            // The prompt view is found in the window's overlay layer, and its view model is
            // captured in the same poll once it is there.
            await Harness.WaitUntil(() => (prompt = OverlayLayer.GetOverlayLayer(window)?.Children
                .OfType<ReauthPromptView>().FirstOrDefault()?.DataContext as ReauthPromptViewModel) is not null);
            prompt!.Passphrase = "children-test-passphrase";
            await prompt.SubmitCommand.ExecuteAsync(null);
        }
        // The action is polled to completion before being awaited, and awaiting it rethrows any
        // exception it ended with.
        await Harness.WaitUntil(() => action.IsCompleted);
        await action;
    }
}
