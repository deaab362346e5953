/*
 * Tests the child record's sections (observations, mood, photos, incidents, medication and
 * personal care) in a headless Avalonia run against the in-process backend store, checking what
 * each section shows against the rows the store holds. Each test signs in through Harness, opens a
 * ChildRecordViewModel, waits for every section to stop loading, then picks one section by its
 * view model type. Children and rows a test inserts have their ids recorded in _made, and Dispose
 * deletes them along with matching rows in the child tables. Actions behind re-authentication run
 * against a shown window whose overlay prompt is answered with a passphrase stored for the
 * signed-in user.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using SkiaSharp;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Security;
using ZalvoVo.Desktop.Features.Children.Record;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

public class RecordSectionsTests : IDisposable
{
    /// <summary>
    /// Ids of children and users the store already holds rows for. Expected values are read from
    /// the store by these ids rather than written into the asserts.
    /// </summary>
    private const string Mia = "40000000-0000-4000-8000-000000000003";
    private const string Leo = "40000000-0000-4000-8000-000000000002";
    private const string ParentId = "30000000-0000-4000-8000-000000000005";
    private const string StaffId = "30000000-0000-4000-8000-000000000004";
    /// <summary>
    /// Stored by ReauthWindow and typed by AnswerReauthAsync, so the prompt accepts it only because
    /// both use this one constant.
    /// </summary>
    private const string Passphrase = "record-sections-passphrase";

    /// <summary>
    /// Cleaned by Dispose. A row goes if its child_id or its own id is in _made, so a directly
    /// inserted row such as an incident is removed too.
    /// </summary>
    private static readonly string[] ChildTables =
        ["observations", "child_photos", "mood_checkins", "child_incidents", "child_medication", "child_personal_care"];

    /// <summary>Children and rows made by a test, removed when it ends.</summary>
    private readonly List<string> _made = [];

    /// <summary>
    /// Runs after each test, because xUnit builds a new instance per test. Only ids in _made are
    /// touched, so the stored data the other tests read stays in place.
    /// </summary>
    public void Dispose()
    {
        foreach (var id in _made)
        {
            Harness.Backend.Store.Delete("children", r => Store.Text(r["id"]) == id);
            // The id match covers rows whose own id was added to _made, such as the incident in
            // the acknowledgement test, which belongs to a child that is not itself deleted.
            foreach (var t in ChildTables) Harness.Backend.Store.Delete(t, r => Store.Text(r["child_id"]) == id || Store.Text(r["id"]) == id);
        }
    }

    // ---- jobs ----------------------------------------------------------------------------

    [AvaloniaFact]
    public async Task Observations_list_opens_the_detail_after_reauth_moves_through_them_and_saves_a_photo()
    {
        await AccountSettingsTests.SignInSettledAsync("admin");
        // A shell is created so the navigation started by OpenCommand lands in shell.CurrentPage,
        // which WaitForPage polls.
        var shell = new ShellViewModel();
        var window = ReauthWindow();
        var record = await OpenRecordAsync(Mia);
        var list = await SectionAsync<ObservationsSectionViewModel>(record, s => s.HasContent);
        // Every observation for the child is expected on the first page. The paging test shows
        // eight fit, so this child has no more than eight.
        Assert.Equal(Rows("observations", Mia).Count, list.Visible.Count);
        var first = list.Visible[0];
        Assert.Equal("Delighted · 5", first.MoodPill);
        Assert.Equal("Green zone", first.ZoneLabel);
        Assert.Equal("Mathematics", first.Area);
        Assert.Equal(FullName(StaffId), first.Author);

        // Opening the detail needs re-authentication, so the page appears only after
        // AnswerReauthAsync submits the passphrase.
        first.OpenCommand.Execute(null);
        await AnswerReauthAsync(window);
        var detail = await WaitForPage<ObservationDetailPageViewModel>(shell);
        // The detail opens at index 0, the newest of three, so Newer is disabled. Older then Newer
        // returns to index 0.
        Assert.Equal("1 of 3", detail.PositionText);
        Assert.False(detail.NewerCommand.CanExecute(null));
        detail.OlderCommand.Execute(null);
        Assert.Contains("share the bikes", detail.Content);
        detail.NewerCommand.Execute(null);
        Assert.Equal(0, detail.Index);

        var today = ObsDates.Today.ToString("yyyy-MM-dd");
        // The detail shows only the photos created on the observation's day, so the expected count
        // keeps store rows whose created_at starts with today's date.
        Assert.Equal(Rows("child_photos", Mia).Count(p => Store.Text(p["created_at"])!.StartsWith(today)), detail.Photos.Count);
        // Waits until every photo has loaded before opening the viewer.
        await Harness.WaitUntil(() => detail.Photos.All(p => p.Image is not null));
        await detail.OpenPhotoCommand.ExecuteAsync(detail.Photos[0]);
        Assert.Equal($"1 of {detail.Photos.Count}", detail.ViewerPosition);
        await detail.NextPhotoCommand.ExecuteAsync(null);
        Assert.Equal($"2 of {detail.Photos.Count}", detail.ViewerPosition);
        // The expected file name is the child's name, the date and the 1-based position of the
        // photo in the viewer. The file is deleted first so the byte check reads the file just
        // written.
        var saved = Path.Combine(Svc.Settings.EffectiveDownloadsFolder, $"Mia Patel {today} photo 2.jpg");
        File.Delete(saved);
        await detail.SavePhotoCommand.ExecuteAsync(null);
        // A JPEG file starts with the byte 0xFF.
        Assert.Equal(0xFF, File.ReadAllBytes(saved)[0]);
        Done(window);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task Mood_chart_has_a_point_for_each_day_of_scores_and_checkins()
    {
        await Harness.SignInAsync("admin");
        var mood = await SectionAsync<MoodSectionViewModel>(await OpenRecordAsync(Mia), s => s.HasContent);
        // Expected days are the observation dates that carry a mood score, joined with the local
        // date of each check-in, then made distinct and sorted ascending.
        var days = Rows("observations", Mia).Where(o => o["mood_score"] is not null).Select(o => DateOnly.Parse(Store.Text(o["date"])!))
            .Concat(Rows("mood_checkins", Mia).Select(c => DateOnly.FromDateTime(Formats.ToLocal(DateTimeOffset.Parse(Store.Text(c["at"])!)))))
            .Distinct().Order().ToList();
        // The chart needs exactly one point per such day, in the same order.
        Assert.Equal(days, mood.Points!.Select(p => p.Day));
        var today = mood.Points!.Single(p => p.Day == ObsDates.Today);
        Assert.Equal((1, 1, 5.0), (today.Observations, today.Checkins, today.Score));   // 5 and "great"
        Assert.Equal(ObsDates.Today, mood.To);
        Assert.True(mood.IsAll);
    }

    [AvaloniaFact]
    public async Task Photos_show_only_with_consent_page_in_the_viewer_save_and_set_the_main_photo()
    {
        await AccountSettingsTests.SignInSettledAsync("admin");
        var shell = new ShellViewModel();
        var window = ReauthWindow();
        // Without photo consent the record has no Photos section at all, in either the main or the
        // side list.
        var noConsent = await OpenRecordAsync(NewChild("No Photos", consent: false));
        Assert.DoesNotContain(noConsent.MainSections.Concat(noConsent.SideSections), s => s.Content is PhotosSectionViewModel);

        var photos = await SectionAsync<PhotosSectionViewModel>(await OpenRecordAsync(Mia), s => s.HasTiles);
        Assert.Equal(Rows("child_photos", Mia).Count, photos.AllTiles.Count);
        photos.AllTiles[0].OpenCommand.Execute(null);
        var viewer = photos.Viewer!;
        Assert.Equal($"1 of {photos.AllTiles.Count}", viewer.CounterText);
        // Waits for the first image to finish loading before paging to the next one.
        await Harness.WaitUntil(() => viewer.HasImage && !viewer.IsImageLoading);
        viewer.NextCommand.Execute(null);
        Assert.Equal($"2 of {photos.AllTiles.Count}", viewer.CounterText);
        // The save is started but not yet awaited, because it waits on the re-authentication
        // prompt. Awaiting it first would leave the prompt unanswered.
        var save = viewer.SaveCommand.ExecuteAsync(null);
        await AnswerReauthAsync(window);
        await save;
        // SaveError is passed as the assert message so a failed save shows its reason.
        Assert.True(viewer.HasSaved, viewer.SaveError);
        Assert.Equal(0xFF, File.ReadAllBytes(viewer.SavedPath!)[0]);

        var id = NewChild("Main Photo");
        // A new child has no photos, so the wait is on loading ending rather than on tiles
        // appearing.
        var fresh = await SectionAsync<PhotosSectionViewModel>(await OpenRecordAsync(id), s => !s.IsLoading);
        Assert.True(fresh.IsEmpty);
        await fresh.SetMainPhotoAsync(Png());
        Assert.True(fresh.AllTiles.Single().IsMain);
        // Setting the main photo writes photo_url on the children row, and that value must equal
        // the key of the single tile, which is marked as main.
        var url = Store.Text(Harness.Backend.Store.Find("children", "id", id)!["photo_url"]);
        Assert.Equal(url, fresh.AllTiles[0].Photo.Key);
        Done(window);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task A_parent_acknowledges_an_incident_and_it_stays_acknowledged_after_reload()
    {
        // Inserted directly with no parent_ack fields, so the incident starts unacknowledged. The
        // x and y body point makes HasPoints true.
        var incident = Harness.Backend.Store.Insert("child_incidents", new JsonObject
        {
            ["child_id"] = Leo, ["kind"] = "accident", ["ref"] = 120,
            ["body_points"] = new JsonArray(new JsonObject { ["x"] = 0.4, ["y"] = 0.6 }),
            ["injury_types"] = new JsonArray("Graze"), ["first_aid"] = new JsonArray("Plaster"),
            ["description"] = "Tripped on the path.", ["happened_at"] = DateTimeOffset.UtcNow.AddHours(-1).ToString("o"),
            ["parent_informed_method"] = "In person", ["staff_id"] = StaffId,
        });
        var id = Store.Text(incident["id"])!;
        // The id goes into _made so Dispose removes this row through the id match, while the child
        // itself stays.
        _made.Add(id);

        // Signed in as a parent. ParentId is expected in parent_ack_by after acknowledging.
        await Harness.SignInAsync("parent");
        var shell = new ShellViewModel();
        var section = await SectionAsync<IncidentsSectionViewModel>(await OpenRecordAsync(Leo), s => s.HasLoaded);
        Assert.Equal(Rows("child_incidents", Leo).Count, section.Items.Count);
        // The section preselects an item, and the test expects it to be the incident just
        // inserted.
        var item = section.Selected!;
        Assert.Equal(id, item.Id);
        Assert.True(item.HasPoints);
        Assert.Equal(["Graze"], item.Injuries);
        Assert.Equal("Plaster", item.FirstAidText);
        // The stored method "In person" is turned into a sentence for the family.
        Assert.Equal("The nursery will tell you in person.", item.InformedText);
        Assert.True(section.ShowAckButton);

        await section.AcknowledgeCommand.ExecuteAsync(null);
        var row = Harness.Backend.Store.Find("child_incidents", "id", id)!;
        Assert.Equal(ParentId, Store.Text(row["parent_ack_by"]));
        Assert.NotNull(Store.Text(row["parent_ack_at"]));

        // Opening the record again reloads from the store, so the acknowledgement must have been
        // saved, not just set in memory.
        var again = await SectionAsync<IncidentsSectionViewModel>(await OpenRecordAsync(Leo), s => s.HasLoaded);
        again.Selected = again.Items.Single(i => i.Id == id);
        Assert.True(again.ShowAckDone);
        Assert.False(again.ShowAckButton);
        Assert.Equal("Seen", again.Selected.StatusLabel);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task Medication_lists_the_doses_with_time_route_and_who_gave_and_witnessed_them()
    {
        await Harness.SignInAsync("admin");
        var section = await SectionAsync<MedicationSectionViewModel>(await OpenRecordAsync(Mia), s => s.HasLoaded);
        // Newest dose first, matching the order the section lists them, so rows[0] pairs with
        // Items[0].
        var rows = Rows("child_medication", Mia).OrderByDescending(r => DateTimeOffset.Parse(Store.Text(r["given_at"])!)).ToList();
        Assert.Equal(rows.Count, section.Items.Count);
        var first = section.Items[0];
        Assert.Equal(Store.Text(rows[0]["medication"]), first.Name);
        // This holds only while the newest stored dose falls on today's date.
        Assert.StartsWith("Today, ", first.When);
        Assert.Contains(Store.Text(rows[0]["route"])!, first.Detail);
        Assert.Equal($"Given by {FullName(Store.Text(rows[0]["given_by"]))}, witnessed by {FullName(Store.Text(rows[0]["witness_id"]))}", first.SignedText);
        Assert.True(section.HasToday);
    }

    [AvaloniaFact]
    public async Task Personal_care_shows_the_days_entries_with_concerns_more_on_request_and_retries_after_a_failure()
    {
        await Harness.SignInAsync("admin");
        var id = NewChild("Care Log");
        // Ten entries for today. The section shows eight at first and the rest on request.
        AddCare(id, 10);
        var care = await SectionAsync<PersonalCareSectionViewModel>(await OpenRecordAsync(id), s => s.HasLoaded);
        Assert.Equal(8, care.PersonalCare.Sum(d => d.Entries.Count));
        Assert.StartsWith("Today", care.PersonalCare[0].WeekdayDisplay);
        Assert.True(care.HasPersonalCareConcerns);
        // Only the entry with i == 2 has a concern, so the count is one.
        Assert.Equal("1 concern", care.PersonalCareConcernDisplay);
        Assert.Contains(care.PersonalCare.SelectMany(d => d.Entries), e => e.ConcernDisplay == "Redness");
        Assert.True(care.CanShowMoreCare);
        care.ShowMoreCareCommand.Execute(null);
        Assert.Equal(10, care.PersonalCare.Sum(d => d.Entries.Count));
        Assert.False(care.CanShowMoreCare);

        // With the backend down, the retry fails. The ten entries already shown stay visible and
        // are marked stale, not cleared. The finally block restarts the backend even if an assert
        // fails, so later tests do not run offline.
        await Harness.StopBackendAsync();
        try
        {
            await care.RetryCommand.ExecuteAsync(null);
            Assert.NotNull(care.ErrorMessage);
            Assert.True(care.IsStale);
            Assert.Equal(10, care.PersonalCare.Sum(d => d.Entries.Count));
        }
        finally { Harness.RestartBackend(); }
        // Rows added after the restart. The next retry must clear the error and the stale flag and
        // show exactly these three entries.
        AddCare(id, 3);
        await care.RetryCommand.ExecuteAsync(null);
        Assert.Null(care.ErrorMessage);
        Assert.False(care.IsStale);
        Assert.Equal(3, care.PersonalCare.Sum(d => d.Entries.Count));
    }

    [AvaloniaFact]
    public async Task Each_section_shows_its_error_with_retry_when_offline_and_its_empty_state_for_a_child_without_data()
    {
        await Harness.SignInAsync("admin");
        // The HubChild is built in memory with a new id and never inserted, so once the backend is
        // back every section finds no rows. ConsentPhotos is true so the photos section loads
        // instead of being left out.
        var child = new HubChild { Id = Guid.NewGuid().ToString(), FirstName = "New", LastName = "Starter", ConsentPhotos = true };
        var observations = new ObservationsSectionViewModel();
        var mood = new MoodSectionViewModel();
        var photos = new PhotosSectionViewModel();
        var incidents = new IncidentsSectionViewModel();
        var medication = new MedicationSectionViewModel();
        var care = new PersonalCareSectionViewModel();

        await Harness.StopBackendAsync();
        try
        {
            // Each section is loaded directly, without a record, while the backend is down.
            foreach (var s in new IChildRecordSection[] { observations, mood, photos, incidents, medication, care })
                await s.LoadAsync(child);
            Assert.NotNull(observations.ErrorMessage);
            Assert.NotNull(mood.ErrorMessage);
            Assert.True(photos.HasError);
            // Safeguarding sections show a quiet error instead of the empty state when loading
            // fails.
            Assert.All(new SafeguardingSection[] { incidents, medication, care }, s => Assert.True(s.ShowQuietError && !s.ShowEmpty));
        }
        finally { Harness.RestartBackend(); }

        // Retrying after the restart must replace each error with the empty state.
        await observations.RetryCommand.ExecuteAsync(null);
        await mood.RetryCommand.ExecuteAsync(null);
        await photos.RetryCommand.ExecuteAsync(null);
        foreach (var s in new SafeguardingSection[] { incidents, medication, care }) await s.RetryCommand.ExecuteAsync(null);
        Assert.True(observations.IsEmpty && !observations.HasContent);
        Assert.True(mood.IsEmpty);
        Assert.True(photos.IsEmpty);
        Assert.All(new SafeguardingSection[] { incidents, medication, care }, s => Assert.True(s.ShowEmpty && s.ErrorMessage is null));
    }

    // ---- rules and branches --------------------------------------------------------------

    [AvaloniaFact]
    public async Task Observations_filter_by_words_and_area_and_page_through_the_rest()
    {
        await Harness.SignInAsync("admin");
        var id = NewChild("Busy Writer");
        // Ten observations, one per day going back from today. Even i is Mathematics and odd i is
        // Literacy, five each. Only i == 3 has bold markers.
        for (var i = 0; i < 10; i++)
            Harness.Backend.Store.Insert("observations", new JsonObject
            {
                ["child_id"] = id, ["staff_id"] = StaffId, ["date"] = ObsDates.Iso(ObsDates.Today.AddDays(-i)),
                ["content"] = i == 3 ? "Painted the **blue** door" : $"Note {i}",
                ["curriculum"] = i % 2 == 0 ? "Mathematics" : "Literacy", ["created_at"] = DateTimeOffset.UtcNow.AddDays(-i).ToString("o"),
            });
        var list = await SectionAsync<ObservationsSectionViewModel>(await OpenRecordAsync(id), s => s.HasContent);
        Assert.True(list.ShowFilters);
        // Eight show at first, so the button offers the remaining two.
        Assert.Equal(8, list.Visible.Count);
        Assert.Equal("Show the last 2", list.ShowMoreText);
        list.ShowMoreCommand.Execute(null);
        Assert.Equal(10, list.Visible.Count);
        Assert.True(list.CanShowFewer);

        // Both words match the content, with "paint" found inside "Painted", so matching ignores
        // case and does not need whole words. The excerpt drops the ** markers.
        list.Search = "blue paint";
        Assert.Equal("Painted the blue door", list.Visible.Single().Excerpt);
        list.Search = "";
        list.SelectedArea = "Literacy";
        // All five Literacy notes show, since five fit within the first page.
        Assert.Equal(5, list.Visible.Count);
        list.Search = "no such words";
        Assert.True(list.NoMatches);
        list.ClearFiltersCommand.Execute(null);
        // Clearing the filters goes back to the first page of eight, even though ShowMore had
        // expanded the list to ten.
        Assert.Equal(8, list.Visible.Count);
    }

    [AvaloniaFact]
    public void Observation_text_moods_zones_and_checkins_read_as_recorded()
    {
        Harness.InitApp();
        // Text between a pair of ** becomes a bold run. The text around it stays plain.
        Assert.Equal([("a ", false), ("bold", true), (" end", false)], ObservationText.Runs("a **bold** end"));
        // An unpaired ** is dropped, and the text after it stays plain.
        Assert.Equal("left open", ObservationText.Plain("left **open"));
        // A single asterisk is removed, and the space, newline and space between words fold into
        // one space.
        Assert.Equal("ab c", ObservationText.Plain("a*b \n c"));
        Assert.Equal(ObsTone.Err, Moods.ToneFor(1));
        // Score 9 is outside the scale, so it gets the neutral tone.
        Assert.Equal(ObsTone.Neutral, Moods.ToneFor(9));
        Assert.Equal("Happy · 4", Moods.Pill(new ObservationRow { MoodScore = 4 }));
        // A score outside the scale gives no pill, even when a label is set.
        Assert.Null(Moods.Pill(new ObservationRow { MoodScore = 7, MoodLabel = "Odd" }));
        Assert.Equal("Yellow zone", Zones.Label(" YELLOW "));
        // An unknown zone comes back trimmed but otherwise as written, with a neutral tone.
        Assert.Equal("purple", Zones.Label(" purple "));
        Assert.Equal(ObsTone.Neutral, Zones.Tone("purple"));
        Assert.Equal(5, new MoodCheckinRow { Mood = "Great" }.Score);
        // Only known moods map to a score, and " ok" is not one of them.
        Assert.Null(new MoodCheckinRow { Mood = " ok" }.Score);
    }

    [AvaloniaFact]
    public async Task Staff_see_who_recorded_an_incident_and_whether_the_family_has_seen_it_but_cannot_acknowledge()
    {
        // The admin sees the staff view: the state of acknowledgement, but no button to
        // acknowledge.
        await Harness.SignInAsync("admin");
        var section = await SectionAsync<IncidentsSectionViewModel>(await OpenRecordAsync(Mia), s => s.HasLoaded);
        Assert.False(section.IsParentView);
        var unseen = section.Items.First(i => !i.IsAcknowledged);
        section.Selected = unseen;
        Assert.False(section.ShowAckButton);
        Assert.True(section.ShowAwaiting);
        Assert.Equal("Not seen", unseen.StatusLabel);
        // PeopleText begins with the full name from the profile of the incident's staff_id.
        Assert.StartsWith("Recorded by " + FullName(Store.Text(Harness.Backend.Store.Find("child_incidents", "id", unseen.Id)!["staff_id"])), unseen.PeopleText);
        Assert.Equal(section.Items.Count(i => !i.IsAcknowledged), section.UnseenCount);
        // Waits until the photo has loaded, failed, or is known to be absent. Then it must not
        // have failed.
        await Harness.WaitUntil(() => unseen.Photo is not null || unseen.PhotoFailed || !unseen.HasPhoto);
        Assert.False(unseen.PhotoFailed);
    }

    /// <summary>The record with every section of this area, the observation page and the photo viewer open with no binding error.</summary>
    [AvaloniaFact]
    public async Task Record_section_views_bind_without_errors()
    {
        await Harness.SignInAsync("admin");
        var record = await OpenRecordAsync(Mia);
        var list = await SectionAsync<ObservationsSectionViewModel>(record, s => s.HasContent);
        await SectionAsync<MoodSectionViewModel>(record, s => s.HasContent);
        var photos = await SectionAsync<PhotosSectionViewModel>(record, s => s.HasTiles);
        await SectionAsync<IncidentsSectionViewModel>(record, s => s.HasLoaded);
        await SectionAsync<MedicationSectionViewModel>(record, s => s.HasLoaded);
        await SectionAsync<PersonalCareSectionViewModel>(record, s => s.HasLoaded);
        // A detail page is built directly, with one photo entry whose path is never loaded, so its
        // view can be bound on its own.
        var detail = new ObservationDetailPageViewModel(new HubChild { Id = Mia, FirstName = "Mia" },
            list.Visible.Select(v => v.Row).ToList(), 0, new ChildObservationData { Photos = [new() { Id = "p", ImagePath = "x/y.jpg" }] },
            new Dictionary<string, string>());
        // Clears earlier binding errors so that only those raised by these windows are counted.
        Harness.TakeBindingErrors();
        foreach (object vm in new object[] { record, detail })
        {
            var window = new Window { Content = vm, Width = 1300, Height = 900 };
            window.Show();
            // Runs the dispatcher's queued work so layout and bindings happen before the window
            // closes.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            if (vm == record)
            {
                // Opens the photo viewer so its view is bound and checked as well.
                photos.AllTiles[0].OpenCommand.Execute(null);
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            }
            window.Close();
        }
        var errors = Harness.TakeBindingErrors();
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }

    // ---- helpers -------------------------------------------------------------------------

    private static List<JsonObject> Rows(string table, string childId)
        => Harness.Backend.Store.Where(table, r => Store.Text(r["child_id"]) == childId);

    /// <summary>
    /// Looks up the profiles row for a user id and returns its full_name text.
    /// </summary>
    private static string? FullName(string? userId) => Store.Text(Harness.Backend.Store.Find("profiles", "user_id", userId)?["full_name"]);

    private static async Task<ChildRecordViewModel> OpenRecordAsync(string id)
    {
        // EnsureLoadedAsync alone is not enough. The sections keep loading after it, so the wait
        // polls until none of them reports IsLoading.
        var record = new ChildRecordViewModel(id);
        await record.EnsureLoadedAsync();
        await Harness.WaitUntil(() => record.MainSections.Concat(record.SideSections).All(s => !s.IsLoading));
        return record;
    }

    private static async Task<T> SectionAsync<T>(ChildRecordViewModel record, Func<T, bool> ready) where T : class
    {
        // Single requires exactly one section of type T across the main and side lists, and fails
        // if there are none or several.
        var section = record.MainSections.Concat(record.SideSections).Select(s => s.Content).OfType<T>().Single();
        await Harness.WaitUntil(() => ready(section));
        return section;
    }

    private static async Task<T> WaitForPage<T>(ShellViewModel shell) where T : class
    {
        await Harness.WaitUntil(() => shell.CurrentPage is T);
        // The cast goes through object because CurrentPage cannot be cast straight to an
        // unconstrained T.
        return (T)(object)shell.CurrentPage!;
    }

    /// <summary>A child of brand 1, made for one test.</summary>
    private string NewChild(string name, bool consent = true)
    {
        var id = Guid.NewGuid().ToString();
        _made.Add(id);
        // The name must have at least two words, because parts[1] becomes the last name.
        var parts = name.Split(' ');
        Harness.Backend.Store.Insert("children", new JsonObject
        {
            ["id"] = id, ["brand_id"] = "10000000-0000-4000-8000-000000000001", ["location_id"] = "20000000-0000-4000-8000-000000000001",
            ["name_mode"] = "full", ["first_name"] = parts[0], ["last_name"] = parts[1], ["display_name"] = name,
            ["status"] = "active", ["consent_photos"] = consent,
        });
        return id;
    }

    /// <summary>Personal-care entries for today, an hour apart, the third with a concern.</summary>
    private static void AddCare(string childId, int count)
    {
        // Starts at 01:00 local time today. Entries are actually 20 minutes apart: with ten
        // entries the last is at 04:00. The DateTime is read as local time, then converted to UTC.
        var start = DateTimeOffset.Now.Date.AddHours(1);
        for (var i = 0; i < count; i++)
            Harness.Backend.Store.Insert("child_personal_care", new JsonObject
            {
                ["child_id"] = childId, ["care_type"] = i % 2 == 0 ? "nappy" : "toilet", ["staff_id"] = StaffId,
                ["at"] = new DateTimeOffset(start.AddMinutes(20 * i)).ToUniversalTime().ToString("o"),
                ["concern"] = i == 2 ? "Redness" : null,
            });
    }

    private static byte[] Png()
    {
        // A 64 by 48 bitmap filled with one colour and encoded as PNG, which is enough as an image
        // to upload for the main photo.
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
        // Re-authentication prompts attach to this window's overlay layer, which AnswerReauthAsync
        // searches.
        Svc.Reauth.AttachTo(window);
        // The directory named by XDG_CONFIG_HOME is created before the passphrase is stored for
        // the signed-in user.
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!);
        PassphraseStore.Set(Svc.Auth.UserId!, Passphrase);
        return window;
    }

    /// <summary>Leaves the prompts pointed at a window never shown, then closes the test's window.</summary>
    private static void Done(Window window)
    {
        Svc.Reauth.AttachTo(new Window());
        window.Close();
    }

    private static async Task AnswerReauthAsync(Window window)
    {
        ReauthPromptViewModel? prompt = null;
        // Polls the window's overlay layer for a prompt view. The assignment inside the lambda
        // keeps its view model once one appears.
        await Harness.WaitUntil(() => (prompt = OverlayLayer.GetOverlayLayer(window)?.Children
            .OfType<ReauthPromptView>().FirstOrDefault()?.DataContext as ReauthPromptViewModel) is not null);
        prompt!.Passphrase = Passphrase;
        await prompt.SubmitCommand.ExecuteAsync(null);
    }
}
