/*
 * Exercises the consent, support, data-rights, links and external-children pages through their
 * view models under several roles, seeding rows straight into the backend Store and reading them
 * back. SeedForm builds an open consent form with its recipient rows, and ConfirmAsync runs an
 * action and confirms the shell's dialog if the action raises one. Several tests change the Store
 * behind a page and wait for a realtime push or a refresh to show it, or stop the backend so that
 * a send's outcome is unknown. The final tests show each page in a window and fail on any binding
 * error.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Features.Consent.Admin;
using ZalvoVo.Desktop.Features.Consent.Mine;
using ZalvoVo.Desktop.Features.DataRights;
using ZalvoVo.Desktop.Features.External.Children;
using ZalvoVo.Desktop.Features.Links;
using ZalvoVo.Desktop.Features.Support.Inbox;
using ZalvoVo.Desktop.Features.Support.Mine;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

/// <summary>Consent forms, support, data rights, links and the external professional's children.</summary>
public class ConsentSupportTests
{
    /// <summary>
    /// Ids of seeded users and children that the tests look up: a parent, an external professional
    /// and three children.
    /// </summary>
    private const string Parent = "30000000-0000-4000-8000-000000000005";
    private const string External = "30000000-0000-4000-8000-000000000006";
    private const string Ava = "40000000-0000-4000-8000-000000000001";
    private const string Leo = "40000000-0000-4000-8000-000000000002";
    private const string Noah = "40000000-0000-4000-8000-000000000004";

    /// <summary>
    /// Static alias for the shared Store that tests seed and read directly.
    /// </summary>
    private static Store Db => Harness.Backend.Store;

    /// <summary>
    /// A space separates the given text from six hex digits of a new Guid.
    /// </summary>
    private static string Unique(string what) => $"{what} {Guid.NewGuid().ToString("N")[..6]}";

    /// <summary>Signs in and opens the shell, which the pages' toasts, dialogs and navigation go through.</summary>
    private static async Task<ShellViewModel> ShellAsync(string role)
    {
        // The shell is made after signing in, for that role; callers dispose of it with using.
        await Harness.SignInAsync(role);
        return new ShellViewModel();
    }

    /// <summary>Runs an action that asks for confirmation, and confirms.</summary>
    private static async Task ConfirmAsync(ShellViewModel shell, Func<Task> action)
    {
        // The action is started but not awaited, so the test can wait until a confirmation dialog
        // opens or the action ends without one; ConfirmCommand runs only when a dialog exists, and
        // the action is awaited last so its outcome or exception comes through.
        var run = action();
        await Harness.WaitUntil(() => shell.Dialog is not null || run.IsCompleted);
        shell.Dialog?.ConfirmCommand.Execute(null);
        await run;
    }

    /// <summary>A form already sent, straight into the stand-in's tables.</summary>
    private static string SeedForm(string title, bool signature, params (string User, string Child)[] to)
    {
        // Writes the form as already open, with a fixed future deadline and a fixed brand id; each
        // (user, child) pair becomes one recipient row.
        var form = Db.Insert("consent_forms", new JsonObject
        {
            ["title"] = title, ["body"] = "Please let us know by the deadline.", ["deadline"] = "2030-01-31",
            ["status"] = "open", ["requires_signature"] = signature, ["brand_id"] = "10000000-0000-4000-8000-000000000001",
        });
        // Each recipient row points at the id that the Store gave the form on insert.
        foreach (var (user, child) in to)
            Db.Insert("consent_form_recipients", new JsonObject { ["form_id"] = (string)form["id"]!, ["user_id"] = user, ["child_id"] = child });
        return (string)form["id"]!;
    }

    /// <summary>
    /// Single throws if the form and child pair was seeded twice or not at all.
    /// </summary>
    private static JsonObject Recipient(string formId, string child) =>
        Db.Where("consent_form_recipients", r => Store.Text(r["form_id"]) == formId && Store.Text(r["child_id"]) == child).Single();

    [AvaloniaFact]
    public async Task Consent_admin_lists_filters_shows_recipients_updates_live_exports_and_closes()
    {
        using var shell = await ShellAsync("admin");
        var title = Unique("Farm trip");
        // Three recipient rows, two of them for the same parent with different children; counts
        // are per row, so the form shows 3 total, 0 signed and 3 waiting.
        var formId = SeedForm(title, true, (Parent, Ava), (Parent, Leo), (External, Noah));
        var vm = new ConsentAdminViewModel();
        await vm.EnsureLoadedAsync();

        var row = vm.Forms.Single(f => f.Id == formId);
        Assert.Equal((3, 0, 3), (row.Total, row.Signed, row.Waiting));
        // The Closed filter must keep only closed forms, and this relies on the seeded data
        // holding at least one.
        vm.Filter = ConsentListFilter.Closed;
        Assert.True(vm.Forms.Count > 0 && vm.Forms.All(f => f.IsClosed));
        vm.Filter = ConsentListFilter.All;

        vm.SelectedForm = vm.Forms.Single(f => f.Id == formId);
        // Selecting a form loads its detail asynchronously; the wait also checks that the detail
        // belongs to this form, not to one loaded earlier.
        await Harness.WaitUntil(() => vm.Detail is { Loaded: true, IsLoading: false } d && d.FormId == formId);
        var detail = vm.Detail!;
        Assert.Contains(detail.Recipients, r => r.Name == "Eli External" && r.ChildName == "Noah Evans" && r.IsWaiting);

        // A parent answers on their phone: the open form follows.
        vm.OnViewAttached();
        await Harness.WaitUntil(() => Svc.Realtime.JoinedTables.Contains("consent_form_recipients"));
        // The Ava recipient row is marked signed straight in the Store; the open detail must reach
        // one signed, waiting up to 15000 ms.
        Db.Update("consent_form_recipients", r => Store.Text(r["id"]) == Store.Text(Recipient(formId, Ava)["id"]),
            new JsonObject { ["signed_at"] = Store.Now(), ["signature_name"] = "Pat Parent" });
        await Harness.WaitUntil(() => vm.Detail?.Signed == 1, 15000);
        // Detach ends the subscription, and Detail is read again in case the update replaced it.
        vm.OnViewDetached();
        detail = vm.Detail!;
        detail.Filter = RecipientFilter.Signed;
        Assert.Equal("Ava Thompson", Assert.Single(detail.Recipients).ChildName);
        detail.Filter = RecipientFilter.All;

        // Only files written from one second before the export on count, which picks this export
        // out of earlier CSVs in the downloads folder; its name starts with the form title.
        var before = DateTime.Now.AddSeconds(-1);
        await detail.ExportCommand.ExecuteAsync(null);
        var csv = Directory.GetFiles(Svc.Settings.EffectiveDownloadsFolder, "*.csv")
            .Single(f => Path.GetFileName(f).StartsWith(title) && File.GetLastWriteTime(f) >= before);
        var lines = File.ReadAllLines(csv);
        // Three recipients give four lines, so the file holds one line besides the recipient rows.
        Assert.Equal(4, lines.Length);
        // A signed row gives the parent, the child, the Signed state, and further on the signature
        // name.
        Assert.Contains(lines, l => l.StartsWith("Pat Parent,Ava Thompson,Signed,") && l.Contains(",Pat Parent,"));

        // Closing asks for confirmation; afterwards the form is closed both in the Store and in
        // the list.
        await ConfirmAsync(shell, () => detail.CloseCommand.ExecuteAsync(null));
        Assert.Equal("closed", Store.Text(Db.Find("consent_forms", "id", formId)!["status"]));
        Assert.True(vm.Forms.Single(f => f.Id == formId).IsClosed);
    }

    [AvaloniaFact]
    public async Task New_consent_form_goes_to_chosen_parents_and_externals_with_their_children()
    {
        using var shell = await ShellAsync("admin");
        var vm = new ConsentAdminNewViewModel();
        await vm.EnsureLoadedAsync();
        var title = Unique("Park walk");
        vm.FormTitle = title;
        vm.FormBody = "We walk to the park on Friday morning.";
        // The "week" deadline is seven days from today, checked below in yyyy-MM-dd form.
        vm.SetDeadlineCommand.Execute("week");
        vm.RequiresSignature = true;

        // By brand: Bright Meadows has only the external professional.
        vm.Brand = vm.Brands.Single(b => b.Name == "Bright Meadows");
        Assert.Equal(External, Assert.Single(vm.Visible).UserId);
        vm.Brand = vm.Brands[0];

        // ChildrenSummary joins the contact's children with a comma and a space; setting
        // SelectedChild sends the form for that one child only.
        var pat = vm.Visible.Single(c => c.UserId == Parent);
        Assert.Equal("Ava Thompson, Leo Thompson", pat.ChildrenSummary);
        pat.IsSelected = true;
        pat.SelectedChild = pat.ChildOptions.Single(o => o.Id == Leo);
        var eli = vm.Visible.Single(c => c.UserId == External);
        Assert.True(eli.IsExternal);
        // The external contact is selected with no child, and its recipient row is written with a
        // null child_id.
        eli.IsSelected = true;
        Assert.True(vm.CanSend);

        // Sending asks for confirmation.
        await ConfirmAsync(shell, () => vm.SendCommand.ExecuteAsync(null));

        var form = Db.Where("consent_forms", f => Store.Text(f["title"]) == title).Single();
        Assert.Equal(DateTime.Today.AddDays(7).ToString("yyyy-MM-dd"), Store.Text(form["deadline"]));
        var sent = Db.Where("consent_form_recipients", r => Store.Text(r["form_id"]) == Store.Text(form["id"]))
            .Select(r => (Store.Text(r["user_id"]), Store.Text(r["child_id"]))).OrderBy(x => x.Item1).ToList();
        Assert.Equal([(Parent, Leo), (External, null)], sent);
        // Sending also texts the parent's phone with a message that holds the title, as the
        // backend outbox records.
        Assert.Contains(Harness.Backend.Outbox.Messages, m => m.Kind == "sms" && m.To == "+447700900005" && m.Text.Contains(title));
        Assert.Null(vm.SendError);
    }

    [AvaloniaFact]
    public async Task A_consent_form_is_created_once_when_an_unclear_send_is_retried()
    {
        using var shell = await ShellAsync("admin");
        var vm = new ConsentAdminNewViewModel();
        await vm.EnsureLoadedAsync();
        var title = Unique("Photo day");
        vm.FormTitle = title;
        vm.FormBody = "The photographer visits on Tuesday.";
        vm.Visible.Single(c => c.UserId == Parent).IsSelected = true;

        // With the backend stopped the page reports an uncertain send rather than a plain failure;
        // finally restarts the backend even if the confirm throws.
        await Harness.StopBackendAsync();
        try { await ConfirmAsync(shell, () => vm.SendCommand.ExecuteAsync(null)); }
        finally { Harness.RestartBackend(); }
        Assert.Equal(Loc.T("consent-admin.new.send_uncertain"), vm.SendError);

        // The first attempt had reached the server after all; only its answer was lost.
        SeedForm(title, true, (Parent, Ava));
        await ConfirmAsync(shell, () => vm.SendCommand.ExecuteAsync(null));

        Assert.Single(Db.Where("consent_forms", f => Store.Text(f["title"]) == title));
        Assert.Contains(shell.Toasts, t => t.Message == Loc.T("consent-admin.new.already_sent"));
    }

    [AvaloniaFact]
    public async Task My_forms_sign_with_a_name_decline_with_a_reason_and_say_when_already_signed()
    {
        var title = Unique("Trip");
        var formId = SeedForm(title, true, (Parent, Ava), (Parent, Leo));
        // A second form that needs no signature, for one child.
        var plainId = SeedForm(Unique("Hats"), false, (Parent, Ava));
        using var shell = await ShellAsync("parent");
        var vm = new MyFormsViewModel();
        await vm.EnsureLoadedAsync();
        // A parent sees one item per form and child, so items are looked up by both.
        MyFormItem Item(string form, string child) => vm.Forms.Single(f => f.FormId == form && f.Form.ChildName == child);

        var leo = Item(formId, "Leo Thompson");
        Assert.True(leo.NeedsAction && leo.ShowSignatureFields);
        // A two-letter name is flagged as too short and disables the sign command.
        leo.SignatureName = "Pa";
        Assert.True(leo.NameTooShort);
        Assert.False(leo.SignCommand.CanExecute(null));
        leo.SignatureName = "Pat Parent";
        await leo.SignCommand.ExecuteAsync(null);
        // Items are looked up again after each action in case the list was rebuilt.
        Assert.True(Item(formId, "Leo Thompson").IsSigned);
        Assert.Equal(Loc.T("consent-mine.signed.as", "Pat Parent"), Item(formId, "Leo Thompson").SignedAs);

        var ava = Item(formId, "Ava Thompson");
        // Declining takes two commands: start, give a reason, then confirm.
        ava.StartDeclineCommand.Execute(null);
        ava.DeclineReason = "We are away that week.";
        await ava.ConfirmDeclineCommand.ExecuteAsync(null);
        Assert.Equal(Loc.T("consent-mine.declined.reason", "We are away that week."), Item(formId, "Ava Thompson").DeclineReasonLine);

        // Agreed on another device meanwhile: this one says so and shows it agreed.
        Db.Update("consent_form_recipients", r => Store.Text(r["form_id"]) == plainId, new JsonObject { ["signed_at"] = Store.Now() });
        await Item(plainId, "Ava Thompson").SignCommand.ExecuteAsync(null);
        Assert.Contains(shell.Toasts, t => t.Message == Loc.T("consent-mine.already_answered"));
        Assert.True(Item(plainId, "Ava Thompson").IsSigned);

        // As admin, read through the API: the two-recipient form counts 2 total, 1 signed, 1
        // declined and 0 waiting.
        await Harness.SignInAsync("admin");
        var list = await ConsentAdminApi.ListAsync();
        var counts = list.ValueOrDefault!.Forms.Single(f => f.Id == formId).Counts!;
        Assert.Equal((2, 1, 1, 0), (counts.Total, counts.Signed, counts.Declined, counts.Waiting));
    }

    [AvaloniaFact]
    public async Task Support_inbox_shows_unread_opens_a_thread_replies_with_a_text_and_closes_it()
    {
        // A conversation from the external user with one message not from staff is seeded before
        // sign-in, so it shows as unread.
        var conv = Db.Insert("support_conversations", new JsonObject { ["user_id"] = External, ["status"] = "open", ["subject"] = "Reports" });
        var convId = (string)conv["id"]!;
        Db.Insert("support_messages", new JsonObject
        {
            ["conversation_id"] = convId, ["body"] = "Could you send Noah's last report?", ["from_staff"] = false, ["sender_id"] = External,
        });
        using var shell = await ShellAsync("support");
        var vm = new SupportInboxViewModel();
        await vm.EnsureLoadedAsync();

        var row = vm.Conversations.Single(c => c.Id == convId);
        Assert.Equal(("Eli External", 1), (row.DisplayName, row.Unread));
        // Search matches message text regardless of case, since the lower-case query finds the
        // message.
        vm.Query = "noah's last";
        Assert.Equal(convId, Assert.Single(vm.Conversations).Id);
        vm.Query = "";

        // Opening the thread loads its messages and marks it read, so the unread count drops to 0.
        vm.Selected = vm.Conversations.Single(c => c.Id == convId);
        var thread = vm.ActiveThread!;
        await Harness.WaitUntil(() => !thread.IsLoading && thread.Entries.Count > 0);
        Assert.Contains(thread.Entries.OfType<InboxMessageEntry>(), e => e.Body.StartsWith("Could you send"));
        Assert.Equal(0, vm.Conversations.Single(c => c.Id == convId).Unread);
        // The thread shows the sender's phone, which text notifications go to.
        Assert.Equal("+447700900006", thread.Phone);

        thread.Draft = "Attached to your email this afternoon.";
        // With Notify on, the reply is also texted to that phone and a toast says so.
        thread.Notify = true;
        await thread.SendCommand.ExecuteAsync(null);
        Assert.Contains(thread.Entries.OfType<InboxMessageEntry>(), e => e.FromStaff && e.Body.StartsWith("Attached"));
        Assert.Contains(Harness.Backend.Outbox.Messages, m => m.Kind == "sms" && m.To == "+447700900006");
        Assert.Contains(shell.Toasts, t => t.Message == Loc.T("support-inbox.reply.texted"));

        await ConfirmAsync(shell, () => thread.CloseConversationCommand.ExecuteAsync(null));
        Assert.Equal("closed", Store.Text(Db.Find("support_conversations", "id", convId)!["status"]));
        // Under the closed filter the conversation shows once the reload has ended.
        vm.Filter = "closed";
        await Harness.WaitUntil(() => !vm.IsLoading && vm.Conversations.Any(c => c.Id == convId));
    }

    [AvaloniaFact]
    public async Task My_support_sends_a_message_sees_the_reply_and_copies_it()
    {
        using var shell = await ShellAsync("parent");
        var vm = new SupportMineViewModel();
        await vm.EnsureLoadedAsync();
        // The parent's seeded conversation already holds a staff reply.
        Assert.Contains(vm.Messages, m => m.FromStaff && m.Body.StartsWith("Thanks for letting us know"));
        // Activate starts the realtime subscription; the test waits for support_messages to be
        // joined before inserting.
        vm.Activate(() => true);
        await Harness.WaitUntil(() => Svc.Realtime.JoinedTables.Contains("support_messages"));

        var question = Unique("Is there parking at Oak Lane?");
        vm.Draft = question;
        await vm.SendCommand.ExecuteAsync(null);
        // Sending clears the draft; the sent message is then found in the Store to learn its
        // conversation id.
        Assert.Equal("", vm.Draft);
        var mine = Db.Where("support_messages", m => Store.Text(m["body"]) == question).Single();

        // Staff answer from the inbox.
        var reply = Unique("Yes, behind the building.");
        // A staff reply inserted into the same conversation must reach the page through realtime.
        Db.Insert("support_messages", new JsonObject
        {
            ["conversation_id"] = Store.Text(mine["conversation_id"]), ["body"] = reply, ["from_staff"] = true,
        });
        await Harness.WaitUntil(() => vm.Messages.Any(m => m.FromStaff && m.Body == reply));
        vm.Deactivate();

        // The view is built around the same view model to test copying from a message bubble's
        // context menu.
        var window = new Window { Content = new SupportMineView { DataContext = vm }, Width = 1000, Height = 700 };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Single requires exactly one bubble Border bound to the reply message.
        var bubble = window.GetVisualDescendants().OfType<Border>()
            .Single(b => b.Classes.Contains("bubble") && b.DataContext is SupportChatMessage m && m.Body == reply);
        bubble.ContextMenu!.Open(bubble);
        // The first menu item is clicked by raising its routed Click event directly.
        var copy = (MenuItem)bubble.ContextMenu.Items[0]!;
        copy.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, copy));
        // The clipboard is polled until it holds the reply; GetResult blocks because WaitUntil
        // takes a synchronous predicate.
        await Harness.WaitUntil(() => window.Clipboard!.GetTextAsync().GetAwaiter().GetResult() == reply);
        bubble.ContextMenu.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Data_rights_request_gets_a_reference_a_due_date_and_its_state_from_the_thread()
    {
        using var shell = await ShellAsync("parent");
        var vm = new DataRightsPageViewModel();
        await vm.EnsureLoadedAsync();

        // Opens the composer for the erasure right and sends it as being about a child.
        vm.OpenCommand.Execute(vm.Rights.Single(r => r.Right.Code == "erasure"));
        vm.Details = "Please delete the photos from last year.";
        vm.AboutChild = true;
        await vm.SendCommand.ExecuteAsync(null);

        var request = vm.SelectedRequest!;
        // The reference is DR-, the letter E for this right, then six characters from a set that
        // leaves out I, O, 0 and 1.
        Assert.Matches("^DR-E-[A-HJ-NP-Z2-9]{6}$", request.Reference);
        // The new request is waiting, with its due date computed from now by DueDate.
        Assert.Equal((RequestState.Waiting, DataRightsThread.DueDate(DateTimeOffset.Now)), (request.State, request.Due));
        Assert.Contains("photos from last year", request.Details);
        Assert.False(vm.IsComposing);

        // The request's message is found by its reference to get the conversation; a staff message
        // naming the reference is added, and after a refresh the request reads as replied.
        var conv = Db.Where("support_messages", m => (Store.Text(m["body"]) ?? "").Contains(request.Reference!)).Single()["conversation_id"];
        Db.Insert("support_messages", new JsonObject
        {
            ["conversation_id"] = Store.Text(conv), ["body"] = $"About {request.Reference}: the photos are deleted.", ["from_staff"] = true,
        });
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(RequestState.Replied, vm.Requests.Single(r => r.Reference == request.Reference).State);
    }

    /// <summary>One UK calendar month on, clamped to the month's end; a weekend moves to Monday.</summary>
    [Theory]
    [InlineData("2025-01-31T10:00:00+00:00", "2025-02-28")] // clamped: Friday
    [InlineData("2025-02-15T10:00:00+00:00", "2025-03-17")] // 15 March is a Saturday
    [InlineData("2025-02-16T10:00:00+00:00", "2025-03-17")] // 16 March is a Sunday
    [InlineData("2025-03-31T23:30:00+00:00", "2025-05-01")] // already 1 April on the UK clock (BST)
    public void Data_rights_due_date_is_one_uk_calendar_month_weekends_to_monday(string received, string due)
        => Assert.Equal(DateTime.Parse(due), DataRightsThread.DueDate(DateTimeOffset.Parse(received)));

    [Fact]
    public void Data_rights_state_comes_from_the_thread_and_the_clock()
    {
        // Messages are dated relative to now, so the states do not depend on the day the test
        // runs.
        var now = DateTimeOffset.UtcNow;
        // Each message gets a fresh id and an ISO 8601 creation time daysAgo days back.
        SupportMineMessage Msg(string body, double daysAgo, bool staff = false) =>
            new() { Id = Guid.NewGuid().ToString(), Body = body, FromStaff = staff, CreatedAt = now.AddDays(-daysAgo).ToString("o") };
        var thread = new SupportMineResponse
        {
            Messages =
            [
                Msg("Data rights request\nReference DR-A-ABCDEF\nSend my data.", 40),
                Msg("Data rights request\nReference DR-C-GHJKLM\nFix my address.", 27),
                Msg("Just saying hello.", 1),
            ],
        };
        var rows = DataRightsThread.Parse(thread).Select(r => new RequestRow(r, now)).ToDictionary(r => r.Reference!);
        Assert.Equal(2, rows.Count);
        // Sent 40 days ago, DR-A-ABCDEF is an access request past its due date; sent 27 days ago,
        // DR-C-GHJKLM is close to it and reads due soon.
        Assert.Equal((RequestState.Overdue, "access"), (rows["DR-A-ABCDEF"].State, rows["DR-A-ABCDEF"].Right.Code));
        Assert.Equal(RequestState.DueSoon, rows["DR-C-GHJKLM"].State);

        // A staff message after a request answers it.
        thread.Messages.Add(Msg("Re DR-C-GHJKLM: done.", 2, staff: true));
        Assert.All(DataRightsThread.Parse(thread), r => Assert.Equal(RequestState.Replied, new RequestRow(r, now).State));

        // A closed conversation makes every request closed, over replied.
        thread.Conversation = new SupportMineConversation { IsClosed = true };
        Assert.All(DataRightsThread.Parse(thread), r => Assert.Equal(RequestState.Closed, new RequestRow(r, now).State));
    }

    [AvaloniaFact]
    public async Task Links_show_the_links_for_the_users_role()
    {
        // Staff get exactly two links, in this order, and neither asks to sign in again.
        await Harness.SignInAsync("staff");
        var staff = new LinksPageViewModel();
        await staff.EnsureLoadedAsync();
        Assert.Equal(["Training", "Policies"], staff.Links.Select(l => l.Title));
        Assert.All(staff.Links, l => Assert.False(l.NeedsReauth));

        // Under hr the payroll link asks for re-authentication and exposes its host name.
        await Harness.SignInAsync("hr");
        var hr = new LinksPageViewModel();
        await hr.EnsureLoadedAsync();
        var payroll = hr.Links.Single(l => l.Title == "Payroll");
        Assert.True(payroll.NeedsReauth);
        Assert.Equal("payroll.harborview.example", payroll.Host);
    }

    [AvaloniaFact]
    public async Task External_children_lists_the_children_linked_to_the_external()
    {
        // The external user's children are listed by name in this order; the second row shows a
        // site value, a brand tag with a brush, and an ok state.
        await Harness.SignInAsync("external");
        var vm = new ExternalChildrenViewModel();
        await vm.EnsureLoadedAsync();
        Assert.Equal(["Ava Thompson", "Noah Evans"], vm.Children.Select(c => c.Name));
        var noah = vm.Children[1];
        Assert.Equal(("Riverside", "Bright Meadows", true), (noah.Value, noah.TagText, noah.HasTagBrush));
        Assert.True(noah.IsOk);
    }

    [AvaloniaFact]
    public async Task The_support_tab_is_the_inbox_for_staff_and_the_own_conversation_for_a_parent()
    {
        // For hr the support tab opens the inbox; for a parent the same key opens their own
        // conversation and the tab is marked active.
        using var staff = await ShellAsync("hr");
        staff.GoTo("support");
        await Harness.WaitUntil(() => staff.CurrentPage is SupportInboxViewModel);

        using var parent = await ShellAsync("parent");
        parent.GoTo("support");
        await Harness.WaitUntil(() => parent.CurrentPage is SupportMineViewModel);
        Assert.Contains(parent.Tabs, t => t.Key == "support" && t.IsActive);
    }

    /// <summary>Each page of these areas opens with its data and no binding error.</summary>
    [AvaloniaFact]
    public async Task Consent_support_and_data_rights_views_bind_without_errors()
    {
        // Loads a page and returns it, so loading can be awaited inline while the list is built.
        async Task<PageViewModel> Loaded(PageViewModel page)
        {
            await page.EnsureLoadedAsync();
            return page;
        }

        // Pages are gathered per role, since each must load under that role's session before it is
        // shown.
        var pages = new List<object>();
        using var admin = await ShellAsync("admin");
        var consent = (ConsentAdminViewModel)await Loaded(new ConsentAdminViewModel());
        // The admin consent page loads a detail without being told to select a form, and that
        // detail is awaited here.
        await Harness.WaitUntil(() => consent.Detail is { Loaded: true });
        var inbox = (SupportInboxViewModel)await Loaded(new SupportInboxViewModel());
        // The first conversation is opened and a contact is selected, so the thread and selection
        // parts of these views get bound too.
        inbox.Selected = inbox.Conversations[0];
        await Harness.WaitUntil(() => inbox.ActiveThread is { IsLoading: false });
        var create = (ConsentAdminNewViewModel)await Loaded(new ConsentAdminNewViewModel());
        create.Visible[0].IsSelected = true;
        pages.AddRange([consent, inbox, create, await Loaded(new LinksPageViewModel())]);
        Show(pages);

        using var parent = await ShellAsync("parent");
        var rights = (DataRightsPageViewModel)await Loaded(new DataRightsPageViewModel());
        // One request is sent, then a second right is opened, so the request list and the composer
        // are both on screen.
        rights.OpenCommand.Execute(rights.Rights[0]);
        await rights.SendCommand.ExecuteAsync(null);
        rights.OpenCommand.Execute(rights.Rights[1]);
        pages = [await Loaded(new MyFormsViewModel()), await Loaded(new SupportMineViewModel()), rights];
        Show(pages);

        // The external page is loaded under its own role and shown on its own.
        await Harness.SignInAsync("external");
        Show([await Loaded(new ExternalChildrenViewModel())]);

        // Clears earlier binding errors, shows each view model in its own window, runs pending UI
        // jobs so bindings resolve, closes the window, then fails with every error collected.
        static void Show(List<object> vms)
        {
            Harness.TakeBindingErrors();
            foreach (var vm in vms)
            {
                var window = new Window { Content = vm, Width = 1300, Height = 850 };
                window.Show();
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                window.Close();
            }
            var errors = Harness.TakeBindingErrors();
            Assert.True(errors.Count == 0, string.Join("\n", errors));
        }
    }
}
