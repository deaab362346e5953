using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using SkiaSharp;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Security;
using ZalvoVo.Desktop.Features.Children.AboutMe;
using ZalvoVo.Desktop.Features.Children.AboutMeEditor;
using ZalvoVo.Desktop.Features.Children.Record;
using ZalvoVo.Desktop.Views.Shell;
using SheetRow = ZalvoVo.Desktop.Features.Children.AboutMe.AboutMeChildRow;

namespace ZalvoVo.Tests;

public class AboutMeTests : IDisposable
{
    private const string Brand2 = "10000000-0000-4000-8000-000000000002";
    private const string Riverside = "20000000-0000-4000-8000-000000000003";
    private const string Passphrase = "about-me-test-passphrase";

    /// <summary>Children made by this test, removed when it ends.</summary>
    private readonly List<string> _made = [];
    private readonly List<ShellViewModel> _shells = [];
    private Window? _window;

    public void Dispose()
    {
        // The shown page leaves (live updates stop), so no refresh asks for a passphrase after the test.
        foreach (var shell in _shells) shell.Dispose();
        foreach (var id in _made)
        {
            Harness.Backend.Store.Delete("children", r => Store.Text(r["id"]) == id);
            Harness.Backend.Store.Delete("storage_objects", r => (Store.Text(r["name"]) ?? "").StartsWith(id));
        }
        // The prompt is moved to a fresh window before the test window closes.
        Svc.Reauth.AttachTo(new Window());
        _window?.Close();
    }

    // ---- jobs ----------------------------------------------------------------------------

    [AvaloniaFact]
    public async Task About_me_page_after_reauth_shows_the_stored_copy_then_the_fresh_one()
    {
        await SignInAsync("keyworker");
        var shell = Shell();
        var id = NewChild("Kiwi Sheet", new() { ["allergies"] = "Kiwi", ["likes"] = "Puddles", ["birth_day"] = 4, ["birth_month"] = 7,
            ["emergency_contact_name"] = "Sam Sheet", ["emergency_contact_phone"] = "+44 7700 900333" });
        // With the grace period cleared, the first load must ask for the passphrase, so
        // ConfirmedAsync below returns true.
        Svc.Reauth.ClearGrace();

        var card = await CardAsync(id);
        card.OpenCommand.Execute(null);
        var page = Assert.IsType<AboutMeViewModel>(shell.CurrentPage);
        Assert.True(await ConfirmedAsync(page.EnsureLoadedAsync()));
        Assert.False(page.IsLocked);
        Assert.Equal("Kiwi", page.CareItems.Single().Detail);
        Assert.Equal("Puddles", page.PersonItems.Single().Detail);
        Assert.Equal("+44 7700 900333", page.EmergencyPhone);
        Assert.Contains(page.Chips, c => c.Text.Contains("4 July"));
        Assert.Contains(page.Chips, c => c.Text == "Riverside");
        await Harness.WaitUntil(() => page.HasPreview);

        Harness.Backend.Store.Update("children", r => Store.Text(r["id"]) == id, new JsonObject { ["allergies"] = "Kiwi and mango" });
        var again = new AboutMeViewModel(id);
        var seen = new List<string?>();
        again.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AboutMeViewModel.Sheet)) seen.Add(again.Sheet?.Allergies); };
        // The second model shows the stored "Kiwi" first and then the fresh row, in that order; no
        // stale note stays once the fresh one is in.
        await ConfirmedAsync(again.EnsureLoadedAsync());
        Assert.Equal(new[] { "Kiwi", "Kiwi and mango" }, seen);
        Assert.Null(again.StaleNote);
    }

    [AvaloniaFact]
    public async Task Save_as_pdf_writes_an_a4_pdf_with_the_sheet_and_photo()
    {
        await SignInAsync("keyworker");
        Shell();
        var id = NewChild("Pdf Photo", new() { ["allergies"] = "Sesame", ["medication"] = "Inhaler", ["likes"] = "Boats" }, photo: true);
        var page = new AboutMeViewModel(id);
        await ConfirmedAsync(page.EnsureLoadedAsync());
        await Harness.WaitUntil(() => page.HasPhoto && page.HasPreview);

        await page.SavePdfCommand.ExecuteAsync(null);
        var path = Assert.IsType<string>(page.LastSavedPath);
        try
        {
            var pdf = await File.ReadAllBytesAsync(path);
            // Latin1 maps every byte to one char, so the ASCII keys of the PDF survive the binary
            // streams around them.
            var text = Encoding.Latin1.GetString(pdf);
            Assert.StartsWith("%PDF", text);
            // A4 is 210 x 297 mm, which is 595.28 x 841.89 points at 72 per inch; the ranges allow
            // for rounding in the written box.
            var box = System.Text.RegularExpressions.Regex.Match(text, @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]");
            Assert.InRange(double.Parse(box.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 594.5, 595.5);   // A4 in points
            Assert.InRange(double.Parse(box.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 841.5, 842.5);
            Assert.Contains("/Subtype /Image", text);
            Assert.Equal("About Me - Pdf Photo.pdf", Path.GetFileName(path));
        }
        finally { File.Delete(path); }
    }

    [AvaloniaFact]
    public async Task Offline_library_saves_searches_prunes_and_opens_a_sheet_with_the_stand_in_stopped()
    {
        await SignInAsync("keyworker");
        var shell = Shell();
        var stays = NewChild("Zed Offlinetest", new() { ["allergies"] = "Nuts" });
        var leaves = NewChild("Yara Offlinetest", new() { ["likes"] = "Swings" });
        var library = new AboutMeOfflineViewModel();
        await ConfirmedAsync(library.EnsureLoadedAsync());

        await library.SaveAllCommand.ExecuteAsync(null);
        // Compared with the live store rather than a fixed count, so seeded active children of the
        // brand count too.
        var active = Harness.Backend.Store.Where("children", r => Store.Text(r["brand_id"]) == Brand2 && Store.Text(r["status"]) == "active");
        Assert.Equal(active.Select(r => Store.Text(r["id"])).Order(), library.Rows.Select(r => r.ChildId).Order());
        library.Search = "offlinetest";
        // The search ignores case, and rows come in name order, not the order they were made.
        Assert.Equal(new[] { "Yara Offlinetest", "Zed Offlinetest" }, library.Rows.Select(r => r.Name));
        Assert.True(library.Rows.Single(r => r.ChildId == stays).HasAllergies);

        Harness.Backend.Store.Update("children", r => Store.Text(r["id"]) == leaves, new JsonObject { ["status"] = "inactive" });
        library = new AboutMeOfflineViewModel();
        await ConfirmedAsync(library.EnsureLoadedAsync());
        // The inactive child drops out after a reload; waited for, as the pruning need not be done
        // when the load returns.
        await Harness.WaitUntil(() => library.Rows.All(r => r.ChildId != leaves));
        Assert.Contains(library.Rows, r => r.ChildId == stays);

        await Harness.StopBackendAsync();
        try
        {
            library.Search = "zed offlinetest";
            await Harness.WaitUntil(() => library.Detail?.HasSheet == true);
            Assert.Equal("Zed Offlinetest", library.Detail!.Sheet!.Name);
            library.OpenPageCommand.Execute(null);
            var page = Assert.IsType<AboutMeViewModel>(shell.CurrentPage);
            await ConfirmedAsync(page.EnsureLoadedAsync());
            Assert.Equal("Nuts", page.Sheet!.Allergies);
            Assert.NotNull(page.StaleNote);
        }
        finally { Harness.RestartBackend(); }
    }

    [AvaloniaFact]
    public async Task About_me_editor_filters_the_roster_and_saves_care_fields_and_birthday()
    {
        await SignInAsync("admin");
        var shell = Shell();
        var id = NewChild("Edit Aboutme", new());
        var other = NewChild("Other Aboutme", new());
        shell.Open("about-me-editor");
        var editor = Assert.IsType<AboutMeEditorViewModel>(shell.CurrentPage);
        await ConfirmedAsync(editor.EnsureLoadedAsync());

        var children = Harness.Backend.Store.All("children");
        // Admin with no filter set sees every child in the store.
        Assert.Equal(children.Count, editor.Rows.Count);
        editor.NeedsDetailsOnly = true;
        // NeedsDetails mirrors the editor's filter: not inactive and all three care columns blank.
        Assert.Equal(children.Where(NeedsDetails).Select(r => Store.Text(r["id"])).Order(), editor.Rows.Select(r => r.Id).Order());
        Assert.True(editor.ShowBrandFilter);
        editor.SelectedBrand = editor.BrandOptions.Single(o => o.Id == Brand2);
        Assert.Equal(children.Count(r => NeedsDetails(r) && Store.Text(r["brand_id"]) == Brand2), editor.Rows.Count);

        var form = await OpenFormAsync(editor, id);
        form.Allergies = "Egg";
        form.Likes = "Painting";
        form.EmergencyPhone = "+44 7700 900444";
        form.SelectedDay = form.DayOptions.Single(o => o.Value == 12);
        form.SelectedMonth = form.MonthOptions.Single(o => o.Value == 3);
        Assert.True(await form.SaveAsync());
        var row = Harness.Backend.Store.Find("children", "id", id)!;
        // Birthday parts are stored as numbers; Store.Text reads them as "12" and "3".
        Assert.Equal(("Egg", "Painting", "+44 7700 900444", "12", "3"), (Store.Text(row["allergies"]), Store.Text(row["likes"]),
            Store.Text(row["emergency_contact_phone"]), Store.Text(row["birth_day"]), Store.Text(row["birth_month"])));
        Assert.False(form.Row.NeedsDetails);
        Assert.False(form.IsDirty);

        // Moving to another child with unsaved changes asks first; keeping them stays put.
        form.Medication = "Calpol";
        editor.SelectedRow = editor.Rows.Single(r => r.Id == other);
        await Harness.WaitUntil(() => shell.Dialog is not null);
        shell.Dialog!.CancelCommand.Execute(null);
        // Runs the cancel's follow-up work before checking that the form is kept.
        Dispatcher.UIThread.RunJobs();
        Assert.Same(form, editor.Form);
        // Leaving the page keeps the draft; it comes back when the child is opened again.
        shell.Open("about-me-offline");
        shell.Open("about-me-editor");
        editor = Assert.IsType<AboutMeEditorViewModel>(shell.CurrentPage);
        await ConfirmedAsync(editor.EnsureLoadedAsync());
        form = await OpenFormAsync(editor, id);
        Assert.True(form.RestoredDraft);
        Assert.Equal("Calpol", form.Medication);

        // Clearing a field and the birthday sends "" and 0; a bad birthday can't be saved.
        form.Allergies = "";
        // Index 0 is the empty choice of each list.
        form.SelectedDay = form.DayOptions[0];
        form.SelectedMonth = form.MonthOptions[0];
        Assert.True(await form.SaveAsync());
        row = Harness.Backend.Store.Find("children", "id", id)!;
        Assert.True(string.IsNullOrEmpty(Store.Text(row["allergies"])));
        // The 0 sent for a cleared birthday leaves no birth_day in the store.
        Assert.Null(Store.Text(row["birth_day"]));
        // The restored draft's medication is saved along with the clearing.
        Assert.Equal("Calpol", Store.Text(row["medication"]));
        // 31 April does not exist, so both the command and SaveAsync refuse to save.
        form.SelectedDay = form.DayOptions.Single(o => o.Value == 31);
        form.SelectedMonth = form.MonthOptions.Single(o => o.Value == 4);
        Assert.True(form.HasBirthdayProblem);
        Assert.False(form.SaveCommand.CanExecute(null));
        Assert.False(await form.SaveAsync());
    }

    // ---- rules and branches --------------------------------------------------------------

    [AvaloniaFact]
    public void Editor_diff_sends_only_changes_blank_clears_and_birthday_is_tri_state()
    {
        Harness.InitApp();
        var before = new AboutMeValues("Egg", "", "", "Sand", "", "", "", 3, 5);
        Assert.False(before.Diff(before, "c").HasChanges());
        var diff = (before with { Allergies = "", BirthDay = null, BirthMonth = null, Medication = "Calpol" }).Diff(before, "c");
        // Unchanged fields come back null, a cleared text as "" and a cleared birthday as 0 and 0.
        Assert.Equal(("", "Calpol", null, 0, 0), (diff.allergies, diff.medication, diff.likes, diff.birthDay, diff.birthMonth));
        // Norm trims the ends and turns CRLF and stray CR into LF: " a\r\nb\r " gives "a\nb".
        Assert.Equal("a\nb", AboutMeValues.Norm(" a\r\nb\r "));

        // With no year, 29 February is allowed; 30 February is refused with a message naming 29.
        Assert.Null(AboutMeValues.BirthdayProblem(29, 2));
        Assert.Contains("29", AboutMeValues.BirthdayProblem(30, 2));
        // A day without a month is a problem; no day and no month is fine.
        Assert.NotNull(AboutMeValues.BirthdayProblem(4, null));
        Assert.Null(AboutMeValues.BirthdayProblem(null, null));
        Assert.Null(AboutMeValues.PhoneProblem("+44 (0)7700 900-111"));
        Assert.NotNull(AboutMeValues.PhoneProblem("12-34"));
        Assert.NotNull(AboutMeValues.PhoneProblem("call mum"));
    }

    /// <summary>The roster's flag and the form's count the same five notes, so "needs details" holds between reloads.</summary>
    [AvaloniaFact]
    public void Roster_care_flag_is_any_of_allergies_diagnosis_or_medication()
    {
        Harness.InitApp();
        Assert.True(new AboutMeCareRow("c", null, null, "Inhaler", null, null).HasAnything);
        // Whitespace alone counts as empty, and the last two values do not raise the flag.
        Assert.False(new AboutMeCareRow("c", " ", null, null, "Trains", "Loud noises").HasAnything);
    }

    [AvaloniaFact]
    public void Sheet_keeps_the_photo_only_with_consent_and_reads_birthday_sessions_and_file_name()
    {
        Harness.InitApp();
        // A blank display name falls back to first and last name; ConsentPhotos null counts as no
        // consent; 30 February gives no birthday label.
        var row = new SheetRow
        {
            Id = "c", DisplayName = "  ", FirstName = "Ana", LastName = "Lee", PhotoUrl = "http://x/p.jpg",
            ConsentPhotos = null, BirthDay = 30, BirthMonth = 2, Allergies = "  ", Likes = " Boats ",
            Schedule = System.Text.Json.JsonSerializer.SerializeToElement(new { mon = new { am = true, pm = true }, tue = new { am = true, pm = true },
                wed = new { am = true, pm = true }, thu = new { am = true, pm = true }, fri = new { am = true, pm = true } }),
        };
        var sheet = AboutMeSheet.From(row, null, DateTimeOffset.UtcNow);
        Assert.Equal("Ana Lee", sheet.Name);
        Assert.Null(sheet.PhotoUrl);
        Assert.Null(sheet.BirthdayLabel);
        Assert.Empty(sheet.CareItems);
        Assert.Equal("Boats", sheet.PersonItems.Single().Detail);
        Assert.Equal("Full days every weekday", sheet.SessionsLabel);
        row.ConsentPhotos = true;
        Assert.NotNull(AboutMeSheet.From(row, null, DateTimeOffset.UtcNow).PhotoUrl);
        // Characters like "/" and "?" are dropped from the file name.
        Assert.Equal("About Me - Ana Lee.pdf", AboutMeFormat.PdfFileName("Ana/ Lee?"));
    }

    [AvaloniaFact]
    public void Pdf_flows_long_notes_onto_more_pages_and_the_preview_follows_its_scale()
    {
        Harness.InitApp();
        // Sixty repetitions of the sentence are enough text to spill past one page.
        var longText = string.Join(" ", Enumerable.Repeat("Needs a calm space and a quiet word before any change of activity.", 60));
        var sheet = AboutMeSheet.From(new SheetRow { Id = "c", DisplayName = "Long Notes", Diagnosis = longText, Likes = "Trains" },
            "Riverside", DateTimeOffset.UtcNow);
        Assert.True(AboutMePdf.PageCount(sheet) > 1);
        var pdf = Encoding.Latin1.GetString(AboutMePdf.Build(sheet, null));
        // Each page carries one MediaBox, so the pieces after splitting, less one, give the page
        // count.
        Assert.Equal(AboutMePdf.PageCount(sheet), pdf.Split("/MediaBox").Length - 1);

        using var png = SKBitmap.Decode(AboutMePdf.RenderPng(sheet, null, 0.5f, page: 1));
        // The page is 595.28 x 841.89 points; at scale 0.5 that is 297.64 x 420.95, which rounds
        // to 298 x 421.
        Assert.Equal((298, 421), (png.Width, png.Height));
    }

    /// <summary>The page, the library with a sheet open, the editor with a form open and the record card bind without errors.</summary>
    [AvaloniaFact]
    public async Task About_me_views_bind_without_errors()
    {
        await SignInAsync("keyworker");
        Shell();
        var id = NewChild("Bind Aboutme", new() { ["allergies"] = "Egg", ["emergency_contact_phone"] = "+44 7700 900555" });
        var page = new AboutMeViewModel(id);
        await ConfirmedAsync(page.EnsureLoadedAsync());
        await Harness.WaitUntil(() => page.HasPreview);
        var library = new AboutMeOfflineViewModel();
        await ConfirmedAsync(library.EnsureLoadedAsync());
        await Harness.WaitUntil(() => library.Detail?.HasSheet == true);
        var editor = new AboutMeEditorViewModel();
        await ConfirmedAsync(editor.EnsureLoadedAsync());
        await OpenFormAsync(editor, id);
        var card = await CardAsync(id);

        // Errors from the setup above are drained, so only those from showing these views count.
        Harness.TakeBindingErrors();
        foreach (object vm in new object[] { page, library, editor, card })
        {
            var window = new Window { Content = vm, Width = 1300, Height = 900 };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            window.Close();
        }
        var errors = Harness.TakeBindingErrors();
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }

    // ---- helpers -------------------------------------------------------------------------

    private static bool NeedsDetails(JsonObject r) => Store.Text(r["status"]) != "inactive"
        && new[] { "allergies", "medication", "diagnosis" }.All(c => string.IsNullOrWhiteSpace(Store.Text(r[c])));

    /// <summary>Signs in and shows a window for the re-authentication prompt, with a passphrase set.</summary>
    private async Task SignInAsync(string role)
    {
        await AccountSettingsTests.SignInSettledAsync(role);
        _window = new Window { Width = 1000, Height = 700, Content = new TextBlock() };
        _window.Show();
        Svc.Reauth.AttachTo(_window);
        // Made before the passphrase is stored, in case a fresh test home lacks the folder.
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!);
        PassphraseStore.Set(Svc.Auth.UserId!, Passphrase);
    }

    private ShellViewModel Shell()
    {
        var shell = new ShellViewModel();
        _shells.Add(shell);
        return shell;
    }

    /// <summary>Awaits a load, answering the passphrase prompt whenever one shows; true when one was answered.</summary>
    private async Task<bool> ConfirmedAsync(Task load)
    {
        // A set, so each prompt instance is answered once, while a later, different prompt is
        // still answered.
        var answered = new HashSet<ReauthPromptViewModel>();
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!load.IsCompleted)
        {
            Assert.True(DateTime.UtcNow < until, "timed out waiting for the load behind the passphrase prompt");
            // The last prompt view is taken, as the newest overlay sits on top.
            if (OverlayLayer.GetOverlayLayer(_window!)?.Children.OfType<ReauthPromptView>().LastOrDefault()?.DataContext
                    is ReauthPromptViewModel prompt && answered.Add(prompt))
            {
                // A root screen's offer to set a passphrase may come first; it takes the same one.
                prompt.Passphrase = prompt.ConfirmPassphrase = Passphrase;
                await prompt.SubmitCommand.ExecuteAsync(null);
            }
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // Awaited again so an exception from the load fails the test here.
        await load;
        return answered.Count > 0;
    }

    private static async Task<AboutMeCardViewModel> CardAsync(string id)
    {
        var record = new ChildRecordViewModel(id);
        await record.EnsureLoadedAsync();
        // The card may sit in either the side or the main sections; Single requires exactly one.
        var card = record.SideSections.Concat(record.MainSections).Select(s => s.Content).OfType<AboutMeCardViewModel>().Single();
        await Harness.WaitUntil(() => card.Sheet is not null && !record.SideSections.Any(s => s.IsLoading));
        return card;
    }

    private static async Task<AboutMeForm> OpenFormAsync(AboutMeEditorViewModel editor, string id)
    {
        // Filters are cleared first, else the row may be missing and Single throws.
        editor.NeedsDetailsOnly = false;
        editor.SelectedBrand = editor.BrandOptions.FirstOrDefault();
        editor.SelectedRow = editor.Rows.Single(r => r.Id == id);
        // Waits for a loaded form of this child, since the form of an earlier row may still be
        // showing.
        await Harness.WaitUntil(() => editor.Form is { IsLoaded: true } f && f.ChildId == id);
        return editor.Form!;
    }

    /// <summary>An active child of Bright Meadows (Riverside) with the given columns, made for one test.</summary>
    private string NewChild(string name, JsonObject columns, bool photo = false)
    {
        var id = Guid.NewGuid().ToString();
        _made.Add(id);
        // The name needs at least two words; parts[1] throws otherwise.
        var parts = name.Split(' ');
        var row = new JsonObject
        {
            ["id"] = id, ["brand_id"] = Brand2, ["location_id"] = Riverside, ["name_mode"] = "full",
            ["first_name"] = parts[0], ["last_name"] = parts[1], ["display_name"] = name, ["status"] = "active",
            ["consent_photos"] = true,
            ["schedule"] = new JsonObject { ["mon"] = new JsonObject { ["am"] = true, ["pm"] = false } },
        };
        // Columns passed in overwrite the defaults above.
        foreach (var (k, v) in columns) row[k] = v?.DeepClone();
        if (photo)
        {
            using var bmp = new SKBitmap(120, 90);
            using (var canvas = new SKCanvas(bmp)) canvas.Clear(SKColors.Coral);
            using var jpeg = SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Jpeg, 80);
            Harness.Backend.Store.Insert("storage_objects", new JsonObject
            {
                ["bucket"] = "child-photos", ["name"] = id + "/p.jpg", ["content_type"] = "image/jpeg",
                ["data"] = Convert.ToBase64String(jpeg.ToArray()),
            });
            row["photo_url"] = $"{Harness.Backend.Url}/storage/v1/object/public/child-photos/{id}/p.jpg";
        }
        Harness.Backend.Store.Insert("children", row);
        return id;
    }
}
