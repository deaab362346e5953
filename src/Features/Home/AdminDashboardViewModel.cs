/*
 * Builds the admin home dashboard from nine API reads started together. FetchAsync gathers their
 * results into an AdminSnapshot, and Render turns a snapshot into stat tiles, a panic list,
 * attention items and a strip of support threads. Only the stats read is required. Any other read
 * that fails leaves its snapshot field null, and Render then shows that part as unavailable
 * instead of as zero. DesignSnapshot builds sample data of the same shape for an "empty" state, a
 * "panic" state and a default busy state. Render fills the observable properties and collections,
 * then raises change notifications for the two computed flags that depend on them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using Material.Icons;
using ZalvoVo.Desktop.Features.Staff.MyChildren;
using ZalvoVo.Desktop.Features.Panic;

namespace ZalvoVo.Desktop.Features.Home
{
    /// <summary>
    /// What Admin sees when they sign in: who's in today, whether anyone needs a nudge, and
    /// the open PARENT Support threads.
    ///
    /// The attention card ("Needs attention") names what needs doing and stays quiet otherwise.
    /// </summary>
    public sealed partial class AdminDashboardViewModel : HomeDashboard<AdminSnapshot>
    {
        /// <summary>
        /// One line of text about the support inbox, picked in Render from unavailable, zero,
        /// unread and plain-count wordings.
        /// </summary>
        [ObservableProperty] private string _supportSummary = "";
        /// <summary>
        /// True when the support read failed, so the strip can tell a failed read apart from an
        /// empty inbox.
        /// </summary>
        [ObservableProperty] private bool _supportUnavailable;

        protected override string CacheKey => "home.admin";
        public override string Subtitle => Loc.T("home.subtitle.admin");
        public override IReadOnlyList<string> LiveTables { get; } =
            ["support_conversations", "support_messages", "attendance", "staff_attendance", "panic_alerts", "absence_requests", "consent_form_recipients", "children"];

        public AttentionCardViewModel Attention { get; } = new(
            title: Loc.T("home.attention.title"),
            allClearText: Loc.T("home.attention.all_clear"));

        /// <summary>Open parent threads, unread floated to the top. Max 5 rows,
        /// then the underlined "See all".</summary>
        public ObservableCollection<SupportRow> Threads { get; } = new();
        /// <summary>
        /// Computed from Threads, so it raises no notification of its own; Render raises it by hand
        /// once the rows are filled.
        /// </summary>
        public bool HasThreads => Threads.Count > 0;
        /// <summary>
        /// Shows the empty-inbox message only when data has loaded, the support read worked and no
        /// open threads came back. A failed read must not look like inbox zero.
        /// </summary>
        public bool ShowInboxZero => HasData && !SupportUnavailable && Threads.Count == 0;
        public IRelayCommand OpenInbox { get; }
        /// <summary>
        /// Read once, at construction. The command below checks availability again each time it is
        /// asked whether it can run.
        /// </summary>
        public bool CanOpenInbox { get; }

        public AdminDashboardViewModel()
        {
            // The same route object backs both the flag and the command, so they both ask the same
            // IsAvailable.
            var inbox = HomeRoutes.SupportInbox;
            CanOpenInbox = inbox.IsAvailable;
            OpenInbox = new RelayCommand(inbox.Go, () => inbox.IsAvailable);
        }

        /// <summary>
        /// Starts all nine requests before awaiting any, so the total wait is the slowest single
        /// call rather than the sum of all nine.
        /// </summary>
        protected override async Task<(AdminSnapshot? Snapshot, FetchError? Error)> FetchAsync()
        {
            var date = HomeToday.Iso;
            var statsT = HomeApi.AdminStats();
            var supportT = HomeApi.OpenSupportThreads();
            var consentT = HomeApi.ConsentForms();
            var absenceT = HomeApi.PendingAbsence();
            var panicT = HomeApi.OpenPanics();
            var childrenT = HomeApi.ChildrenViaBroker();
            var marksT = HomeApi.Marks(date);
            var staffT = HomeApi.StaffMarks(date);
            var termsT = HomeApi.TermDates();

            await Task.WhenAll(statsT, supportT, consentT, absenceT, panicT, childrenT, marksT, staffT, termsT);

            var stats = statsT.Result.ValueOrDefault;
            // Stats is the one required source. Without it the whole fetch fails and reports that
            // call's error, whatever the other eight returned.
            if (stats is null) return (null, FetchError.From(statsT.Result));

            // The other sources are optional. ValueOrDefault gives null for a failed call, and
            // Render treats a null field as unavailable, not empty.
            var snap = new AdminSnapshot
            {
                Stats = stats,
                Support = supportT.Result.ValueOrDefault?.Conversations,
                Consent = consentT.Result.ValueOrDefault?.Forms,
                PendingAbsence = absenceT.Result.ValueOrDefault?.Requests,
                Panics = panicT.Result.ValueOrDefault,
                Children = childrenT.Result.ValueOrDefault?.Where(c => c.IsActive)
                    .Select(c => new HubChild { Id = c.Id, Status = c.Status, Schedule = c.Schedule }).ToList(),
                Marks = marksT.Result.ValueOrDefault,
                StaffMarks = staffT.Result.ValueOrDefault,
                // The term rows decide whether a closure day is a holiday.
                // ONE read for the whole home — not per child.
                Terms = termsT.Result.ValueOrDefault,
            };
            // A successful fetch returns a snapshot with a null error, even when some optional
            // fields are null.
            return (snap, null);
        }

        protected override void Render(AdminSnapshot s)
        {
            // Uses the snapshot's own day when it parses, so a cached snapshot from an earlier day
            // is judged against that day, not against now.
            var today = HomeToday.ParseDate(s.Day) ?? HomeToday.Date;
            var closed = HomeToday.ClosedReasonKey(today, s.Terms);
            SessionNote = closed is null ? null : Loc.T(closed); // HomeToday decides

            HomeDashboard.Fill(Panics, (s.Panics ?? []).Select(p => new PanicRow(p)));

            // An unavailable number reads as unavailable. And "nobody's here" on a SCHOOL
            // DAY is a fact worth shouting about — on a CLOSED day it reads DIFFERENTLY,
            // because zero-of-zero there is just the school being shut, not a coverage gap.
            var unavailable = Loc.T("home.unavailable.short");
            // Both counts stay null unless children and marks both loaded. Null then shows as
            // unavailable on the tiles rather than as a misleading zero.
            int? expected = null, inCount = null;
            if (s.Children != null && s.Marks != null)
            {
                // A child counts as expected when its schedule has a morning or an afternoon
                // session on this weekday.
                var dayKey = HomeToday.WeekdayKey(today)!;
                var expectedRows = closed is null
                    ? new HashSet<string>(
                        s.Children.Where(c => HomeToday.Sessions(c.Schedule, dayKey) is (true, _) or (_, true))
                                  .Select(c => c.Id))
                    // On a closed day nobody is expected in, so zero-of-zero is not a
                    // coverage gap — and the detail line must not contradict the headline.
                    : [];
                // A mark for a child we didn't fetch still counts — never let the 50-row page
                // cap quietly flatter the number.
                expectedRows.UnionWith(s.Marks.Select(m => m.ChildId));
                // For example, 20 booked children plus marks for 2 children who are not booked
                // gives an expected count of 22.
                expected = expectedRows.Count;
                // A child with several qualifying marks is counted once.
                inCount = s.Marks.Where(m => m.IsIn).Select(m => m.ChildId).Distinct().Count();
            }
            // Booked children with no mark of any kind. On a closed day this is always 0, so no
            // reminder can fire.
            var unmarked = s.Children != null && s.Marks != null && closed is null
                ? s.Children.Count(c => HomeToday.Sessions(c.Schedule, HomeToday.WeekdayKey(today)!) is (true, _) or (_, true)
                                        && s.Marks.All(m => m.ChildId != c.Id))
                : 0;

            // Null when staff marks failed to load, which the staff tile shows as unavailable.
            var staffIn = s.StaffMarks?.Where(m => m.IsIn).Select(m => m.StaffId).Distinct().Count();
            var lateStaff = s.StaffMarks?.Where(m => m.Status == "late").Select(m => m.StaffId).Distinct().Count() ?? 0;
            // Prefers the server's ticket totals, then falls back to counting the fetched threads,
            // then to 0.
            var ticketsOpen = s.Stats.Tickets?.Open ?? s.Support?.Count ?? 0;
            var ticketsUnread = s.Stats.Tickets?.Unread ?? s.Support?.Sum(t => t.UnreadCount) ?? 0;
            // Null when the consent read failed, which is kept apart from an empty list so the
            // caption can show unavailable.
            var openForms = s.Consent?.Where(f => !f.IsClosed).ToList();
            var waitingOnForms = openForms?.Sum(f => f.Waiting);

            // ── the tiles ────────────────────────────────────────────────────
            var pct = expected is > 0 && inCount is { } got ? (double)got / expected.Value : (double?)null;
            // The tone follows the ratio. For example, 18 in of 20 expected is 0.9, shown as 90%
            // with an OK tone, while 17 of 20 is a warning.
            HomeDashboard.Fill(Tiles, new[]
            {
                new StatTile(Loc.T("home.tile.children"), s.Stats.Totals.Children.ToString(), MaterialIconKind.Baby, Tone.Teal, target: HomeRoutes.Children)
                {
                    // On a closed day the closure reason replaces the expected count.
                    Caption = closed is null
                        ? (expected is { } exp ? Loc.T("home.tile.children.expected", exp) : unavailable)
                        : Loc.T(closed),
                },
                new StatTile(Loc.T("home.tile.attendance"), pct is { } p ? Loc.T("home.value.percent", Math.Round(p * 100)) : Loc.T("home.value.none"), MaterialIconKind.CalendarCheckOutline, pct is { } x ? (x >= 0.9 ? Tone.Ok : Tone.Warn) : Tone.Neutral, target: HomeRoutes.Register)
                {
                    // Zero expected gets its own wording, because the percentage is null and an "X
                    // of 0" caption would make no sense.
                    Caption = expected is not null
                        ? (expected.Value == 0
                            ? Loc.T("home.tile.attendance.none_expected")
                            : Loc.T("home.tile.attendance.caption", inCount!.Value, expected.Value))
                        : unavailable,
                    Progress = pct,
                    Tooltip = Loc.T("home.tile.attendance.tip"),
                },
                new StatTile(Loc.T("home.tile.staff_in"), staffIn?.ToString() ?? Loc.T("home.value.none"), MaterialIconKind.ClockOutline, Tone.Teal, target: HomeRoutes.StaffAttendance)
                {
                    Caption = staffIn is null
                        ? unavailable
                        : (lateStaff > 0 ? Loc.T("home.tile.staff_in.late", lateStaff) : Loc.T("home.tile.staff_in.caption")),
                    Tooltip = Loc.T("home.tile.staff_in.tip"),
                },
                new StatTile(Loc.T("home.tile.support"), ticketsOpen.ToString(), MaterialIconKind.MessageTextOutline, Tone.Teal, target: HomeRoutes.SupportInbox)
                {
                    Caption = ticketsOpen == 0 ? Loc.T("home.tile.support.none") : Loc.T("home.tile.support.caption"),
                    Pill = ticketsUnread > 0 ? new Pill(Loc.T("home.pill.new", ticketsUnread), Tone.Warn) : null,
                },
                new StatTile(Loc.T("home.tile.consent"), waitingOnForms?.ToString() ?? Loc.T("home.value.none"), MaterialIconKind.FormatListChecks, waitingOnForms is > 0 ? Tone.Warn : Tone.Ok, target: HomeRoutes.ConsentAdmin)
                {
                    Caption = openForms is null
                        ? unavailable
                        : (openForms.Count == 0 ? Loc.T("home.tile.consent.no_forms")
                            : Loc.T(openForms.Count == 1 ? "home.tile.consent.caption_one" : "home.tile.consent.caption", openForms.Count)),
                    Tooltip = Loc.T("home.tile.consent.tip"),
                },
                new StatTile(Loc.T("home.tile.people"), s.Stats.Totals.People.ToString(), MaterialIconKind.AccountGroupOutline, Tone.Teal, target: HomeRoutes.People)
                {
                    Caption = s.Stats.Totals.Pending > 0
                        ? Loc.T("home.tile.people.pending", s.Stats.Totals.Pending)
                        : Loc.T("home.tile.people.caption"),
                    Pill = s.Stats.Totals.Pending > 0 ? new Pill(Loc.T("home.pill.pending", s.Stats.Totals.Pending), Tone.Warn) : null,
                },
            });

            // ── the attention card ───────────────────────────────────────────
            var items = new List<AttentionItem>();
            // Each item carries a Rank. In order: overdue consent forms 5, unread support 10,
            // forms due soon 15, absence requests 20, unmarked children 30, pending people 40.
            if (ticketsUnread > 0)
                items.Add(new AttentionItem(Tone.Warn, MaterialIconKind.MessageTextOutline,
                    Loc.T(ticketsUnread == 1 ? "home.attention.unread_one" : "home.attention.unread", ticketsUnread),
                    HomeRoutes.SupportInbox) { Detail = Loc.T("home.attention.unread.detail"), Rank = 10 });

            // An empty absence list adds nothing, and so does a failed read; the failed read
            // counts toward the partial warning below.
            if (s.PendingAbsence is { Count: > 0 } ab)
                items.Add(new AttentionItem(Tone.Warn, MaterialIconKind.UmbrellaBeach,
                    Loc.T(ab.Count == 1 ? "home.attention.absence_one" : "home.attention.absence", ab.Count),
                    HomeRoutes.AbsenceApprovals) { Detail = Loc.T("home.attention.absence.detail"), Rank = 20 });

            // Goes through open forms only, and only when the consent read worked.
            foreach (var f in openForms ?? [])
            {
                // Skips forms with no one left to sign and forms whose deadline does not parse as
                // a date.
                if (f.Waiting == 0 || HomeToday.ParseDate(f.Deadline) is not { } dl) continue;
                // Gives a form with a blank title a placeholder, so the attention row never shows
                // empty text.
                var title = string.IsNullOrWhiteSpace(f.Title) ? Loc.T("home.forms.untitled") : f.Title;
                // A deadline before today is overdue. A deadline from today up to three days ahead
                // is due soon. For example, today plus 3 is flagged and today plus 4 is not.
                if (dl < today)
                    items.Add(new AttentionItem(Tone.Err, MaterialIconKind.FormatListChecks, title, HomeRoutes.ConsentAdmin)
                    {
                        Detail = Loc.T("home.attention.consent_overdue", HomeToday.ShortDate(dl), f.Waiting),
                        Pill = new Pill(Loc.T("home.pill.overdue"), Tone.Err), Rank = 5,
                    });
                else if (dl <= today.AddDays(3))
                    items.Add(new AttentionItem(Tone.Warn, MaterialIconKind.FormatListChecks, title, HomeRoutes.ConsentAdmin)
                    {
                        Detail = Loc.T("home.attention.consent_due", HomeToday.ShortDate(dl), f.Waiting),
                        Pill = new Pill(Loc.T("home.pill.due_soon"), Tone.Warn), Rank = 15,
                    });
            }

            // The unmarked reminder waits until 10:00 local hour and appears only when the
            // snapshot is for today, so a cached earlier day cannot raise it.
            if (unmarked > 0 && HomeToday.Now.Hour >= 10 && today == HomeToday.Date)
                items.Add(new AttentionItem(Tone.Teal, MaterialIconKind.AlphaA,
                    Loc.T(unmarked == 1 ? "home.attention.unmarked_one" : "home.attention.unmarked", unmarked),
                    HomeRoutes.Register) { Detail = Loc.T("home.attention.unmarked.detail"), Rank = 30 });

            // Pending people are always listed, with a neutral tone, whenever the stats total is
            // above zero.
            if (s.Stats.Totals.Pending > 0)
                items.Add(new AttentionItem(Tone.Neutral, MaterialIconKind.AccountClock,
                    Loc.T(s.Stats.Totals.Pending == 1 ? "home.attention.pending_people_one" : "home.attention.pending_people", s.Stats.Totals.Pending),
                    HomeRoutes.People) { Detail = Loc.T("home.attention.pending_people.detail"), Rank = 40 });

            // Core up + an optional source failed → the all-clear would LIE. Offer Try again
            // instead — never a reassuring nothing over a failure.
            var optional = new[] { s.Support == null, s.Consent == null, s.PendingAbsence == null }.Count(x => x);
            // For example, with no items and a failed consent read, the card shows the partial
            // message. Once any item exists, items are shown and the message is dropped.
            Attention.Set(items, unavailable: items.Count == 0 && optional > 0 ? Loc.T("home.attention.partial") : null);

            // ── the support strip ────────────────────────────────────────────
            SupportUnavailable = s.Support is null;
            // Unread threads come first, then newest first. A timestamp that does not parse sorts
            // as oldest in its group. Only the first five rows are kept, and each row shares the
            // one OpenInbox command.
            HomeDashboard.Fill(Threads, (s.Support ?? [])
                .OrderByDescending(t => t.UnreadCount > 0)
                .ThenByDescending(t => HomeToday.ParseInstant(t.LastMessageAt) ?? DateTimeOffset.MinValue)
                .Take(5).Select(t => new SupportRow(t, OpenInbox)));
            // Checked in order: a failed read, then zero open, then any unread, then a singular or
            // plural count.
            SupportSummary = SupportUnavailable ? Loc.T("home.support.unavailable")
                : ticketsOpen == 0 ? Loc.T("home.support.zero")
                : ticketsUnread > 0
                    ? Loc.T("home.support.summary_unread", ticketsOpen, ticketsUnread)
                    : Loc.T(ticketsOpen == 1 ? "home.support.summary_one" : "home.support.summary", ticketsOpen);

            // Both flags are computed from Threads and SupportUnavailable, so they are raised
            // here, after both have been set.
            OnPropertyChanged(nameof(HasThreads));
            OnPropertyChanged(nameof(ShowInboxZero));
        }

        /// <summary>
        /// The state string chooses the sample. "empty" clears bookings, marks, tickets, forms,
        /// threads and pending people. "panic" adds one alert from three minutes ago. Any other
        /// value gives the busy sample.
        /// </summary>
        protected override AdminSnapshot DesignSnapshot(string state)
        {
            // Prefers a fixed clock when one is set, so sample timestamps stay put across renders.
            var now = HomeToday.FixedNow ?? DateTimeOffset.UtcNow;
            var today = HomeToday.Date;
            // Falls back to a Monday key when the date has no weekday key, so the sample schedules
            // still have a day to book.
            var dayKey = HomeToday.WeekdayKey(today) ?? "mon";
            var empty = state == "empty";
            // 29 children, booked for today's morning and afternoon sessions.
            var kids = Enumerable.Range(0, 29).Select(i => new HubChild
            {
                Id = $"c{i}", Status = "active",
                Schedule = System.Text.Json.JsonSerializer.SerializeToElement(new Dictionary<string, object>
                {
                    [dayKey] = new { am = !empty && i % 6 != 5 && i is not (23 or 25 or 27), pm = !empty && i % 4 != 0 && i is not (23 or 25 or 27) },
                }),
            }).ToList();
            // Marks cover the first 22 children, all for the morning. Child 4 is absent, children
            // 7 and 15 are late, and the rest are present. In the busy sample on an open day, 26
            // of the 29 are booked (all but 23, 25 and 27), so 4 booked children are unmarked: 22,
            // 24, 26 and 28.
            var marks = kids.Take(empty ? 0 : 22).Select((c, i) => new MyChildMark
            {
                ChildId = c.Id,
                Status = i == 4 ? "absent" : i is 7 or 15 ? "late" : "present",
                TimeSlot = "am",
            }).ToList();

            // The sample forms fall due in 2 days, were due 4 days ago, and fall due in 14 days.
            // If signatures are still waiting, that gives one due-soon item, one overdue item and
            // nothing for the third.
            return new AdminSnapshot
            {
                Stats = new HomeAdminStats
                {
                    Totals = new HomeStatTotals { People = 47, Pending = empty ? 0 : 3, Children = 29 },
                    Tickets = new HomeStatTickets { Open = empty ? 0 : 4, Unread = empty ? 0 : 3 },
                },
                Children = kids,
                Marks = marks,
                StaffMarks = Enumerable.Range(0, empty ? 0 : 9).Select(i => new HomeStaffMark
                {
                    StaffId = $"s{i}", Status = i == 2 ? "late" : "present", TimeSlot = "am",
                    ArrivedAt = now.AddHours(-2).ToString("O"),
                }).ToList(),
                PendingAbsence = empty ? [] : [new HomeAbsenceRequest { Id = "a1" }, new HomeAbsenceRequest { Id = "a2" }],
                Panics = state == "panic"
                    ? new List<PanicAlertRow> { new() { Id = "p1", StaffName = "Hannah Lewis", Note = "Garden gate — need a second adult", CreatedAt = now.AddMinutes(-3).ToString("O") } }
                    : [],
                Consent = empty ? [] :
                [
                    new HomeConsentForm { Id = "f1", Title = "Autumn outing to Ferndale Farm", Deadline = today.AddDays(2).ToString("yyyy-MM-dd"), Status = "open",
                        Counts = new HomeConsentCounts { Total = 24, Signed = 17, Declined = 1 } },
                    new HomeConsentForm { Id = "f2", Title = "Sun cream and hats", Deadline = today.AddDays(-4).ToString("yyyy-MM-dd"), Status = "open",
                        Counts = new HomeConsentCounts { Total = 29, Signed = 25, Declined = 0 } },
                    new HomeConsentForm { Id = "f3", Title = "Photo permissions for the new term", Deadline = today.AddDays(14).ToString("yyyy-MM-dd"), Status = "open",
                        Counts = new HomeConsentCounts { Total = 29, Signed = 12, Declined = 2 } },
                ],
                Support = empty ? [] :
                [
                    DesignThread("t1", "Priya Shah", "Is there a spare-clothes list for the Willow Room?", 2, now.AddMinutes(-12)),
                    DesignThread("t2", "Tom Walsh", "Hi, we're thinking of starting in January — do you have spaces for a 3-year-old?", 1, now.AddMinutes(-58), guest: true),
                    DesignThread("t3", "Grace Okafor", "Thanks, that's sorted now.", 0, now.AddHours(-3)),
                    DesignThread("t4", "Daniel Price", "Can I swap my Thursday for Friday next week?", 0, now.AddDays(-1)),
                ],
            };
        }


        /// <summary>
        /// Serializes the unread count to a JSON element to match the thread model's field. The
        /// timestamp uses the round-trip "O" format, the same one the sample marks and alerts use.
        /// </summary>
        internal static HomeSupportThread DesignThread(string id, string name, string last, int unread, DateTimeOffset at, bool guest = false) =>
            new()
            {
                Id = id, Name = name, LastMessage = last, IsGuest = guest, Status = "open",
                Unread = System.Text.Json.JsonSerializer.SerializeToElement(unread),
                LastMessageAt = at.ToString("O"),
            };
    }
}
