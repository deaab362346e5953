/*
 * Turns a school's term calendar into year-grouped display rows and a "next event" banner for a
 * term-dates page. LoadAsync passes the store's calendar and hand-entered term records to Build.
 * Build prefers the calendar's segments and falls back to converting the term records when there
 * are none. It then sets the observable Next properties, clears Groups and refills it, so each
 * call replaces what was shown before. Dates travel as string keys compared ordinally, and
 * ApplyDesignData pins the clock before feeding a fixed calendar through the same Build path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Views.Shell;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.ParentHome;

/// <summary>View-model for <see cref="TermDatesPageView"/> — the display layer over
/// the day-classified, year-grouped timeline so the view never needs a
/// converter. <see cref="LoadAsync"/> builds the sections from the store and
/// <see cref="ApplyDesignData"/> reproduces the design frame.</summary>
[NavFeature("term-dates", Icon = "CalendarOutline", Hidden = true)]
public sealed partial class TermDatesPageViewModel(PChildStore? store = null) : PageViewModel, INarrowPage
{
    private readonly PChildStore? _store = store;
    public ObservableCollection<SegmentGroupVm> Groups { get; } = new();

    [ObservableProperty] private bool _hasNext;
    [ObservableProperty] private string _nextLabel = "";
    [ObservableProperty] private string _nextWhen = "";
    [ObservableProperty] private MaterialIconKind _nextIcon = MaterialIconKind.CalendarOutline;
    [ObservableProperty] private bool _showEmpty;

    public override string Title => "Term dates";

    protected override Task LoadAsync()
    {
        // With no store, Build gets a null calendar and an empty term list, so no rows or next
        // event are produced and ShowEmpty ends up true.
        Build(_store?.Calendar, _store?.Terms ?? new List<PTermDate>());
        return Task.CompletedTask;
    }

    private void Build(PTermCalendar? cal, List<PTermDate> terms)
    {
        // A calendar whose segment list is null or empty counts as absent, so the term records are
        // converted instead.
        var segments = (cal?.Segments is { Count: > 0 })
            ? cal.Segments
            : FromTerms(terms);

        var todayKey = PDates.TodayKey;
        // The calendar's own NextEvent wins even when the segments came from FromTerms. Otherwise
        // the earliest segment starting strictly after today is picked, so one starting today is
        // never "next".
        var next = cal?.NextEvent
                   ?? segments.Where(s => string.CompareOrdinal(s.Start, todayKey) > 0)
                              .OrderBy(s => s.Start).FirstOrDefault();

        HasNext = next != null;
        if (next is { } n)
        {
            NextLabel = n.Label;
            NextIcon = IconFor(n.Kind);
            var d = PDates.Date(n.Start);
            var parts = new List<string>();
            if (d is { } date)
            {
                // PD days read "on …" and every other kind reads "starts …".
                parts.Add((n.Kind == "pd_day" ? "on " : "starts ")
                          + PDates.WeekdayShort(date) + " " + PDates.ShortDay(date));
                // The count is clamped at zero, so a supplied NextEvent that has already started
                // reads "today" rather than a negative count. For example, today 14 Oct and a
                // start of 26 Oct gives 12, shown as "in 12 days". If the start date does not
                // parse, parts stays empty and NextWhen becomes "".
                var days = Math.Max(0, date.DayNumber - PDates.Today.DayNumber);
                parts.Add(days == 1 ? "tomorrow" : days == 0 ? "today" : "in " + days + " days");
            }
            NextWhen = string.Join(" · ", parts);
        }

        var accent = PBrand.Accent;
        var body = PBrand.Color("DimColor");
        Groups.Clear();
        var all = segments.OrderBy(s => s.Start).ToList();
        // Because all is sorted by Start and Distinct keeps first-seen order, years appear in the
        // order of their earliest segment. A null AcademicYear forms its own group with no
        // heading.
        foreach (var year in all.Select(s => s.AcademicYear).Distinct())
        {
            var rows = all.Where(s => s.AcademicYear == year).ToList();
            // 2026 gives "2026–27 SCHOOL YEAR". The modulo with two-digit formatting turns 2099
            // into "2099–00".
            Groups.Add(new SegmentGroupVm
            {
                YearText = year is { } y
                    ? $"{y}–{(y + 1) % 100:00} SCHOOL YEAR"
                    : null,
                Rows = rows.Select((s, i) =>
                {
                    // Only terms take the accent colour and every other kind uses the dimmed body
                    // colour. IsCurrent includes both ends, so a one-day event on today counts as
                    // current, and ShowDivider is false only for a year's last row.
                    var tint = s.Kind == "term" ? accent : body;
                    return new SegmentRowVm
                    {
                        Label = s.Label,
                        Range = RangeText(s),
                        Icon = IconFor(s.Kind),
                        IsTerm = s.Kind == "term",
                        IsCurrent = string.CompareOrdinal(s.Start, todayKey) <= 0
                                    && string.CompareOrdinal(todayKey, s.End) <= 0,
                        Tint = PBrand.Solid(tint),
                        TintFill = PBrand.Tint(tint, 0.14, 0.18),
                        ShowDivider = i < rows.Count - 1,
                    };
                }).ToList(),
            });
        }

        // ShowEmpty is true only when no segments were found at all.
        ShowEmpty = Groups.Count == 0;
    }

    /// <summary>Single date or an en-GB date range — the design's short form
    /// ("20 Jul 2026", "3 Sep – 23 Oct 2026"), built in code because XAML has
    /// no date formatting.</summary>
    private static string RangeText(PTermEvent s)
    {
        var en = System.Globalization.CultureInfo.GetCultureInfo("en-GB");
        var a = PDates.Date(s.Start);
        var b = PDates.Date(s.End);
        // A single-day event with a parseable date shows just that date.
        if (s.Start == s.End && a is { } d)
            return d.ToString("d MMM yyyy", en);
        // When both ends parse, the year appears only on the end date, so a span across new year
        // reads "21 Dec – 1 Jan 2027". If only one end parses, that date is shown alone, and if
        // neither does the placeholder text is used.
        return a is { } from && b is { } to
            ? from.ToString("d MMM", en) + " – " + to.ToString("d MMM yyyy", en)
            : a is { } f ? f.ToString("d MMM yyyy", en)
            : b is { } t ? t.ToString("d MMM yyyy", en)
            : "Dates to be confirmed";
    }

    /// <summary>
    /// Unknown kinds fall back to the generic calendar icon.
    /// </summary>
    private static MaterialIconKind IconFor(string kind) => kind switch
    {
        "term" => MaterialIconKind.SchoolOutline,
        "half_term" => MaterialIconKind.UmbrellaBeachOutline,
        "pd_day" => MaterialIconKind.UsersGroup,
        "break" => MaterialIconKind.GiftOutline,
        _ => MaterialIconKind.CalendarOutline,
    };

    /// <summary>Offline fallback: the <c>termDates</c> closed set (the
    /// hand-entered shape), presented with the same row presentation.</summary>
    private static List<PTermEvent> FromTerms(List<PTermDate> terms)
    {
        // Keeps at most the first ten characters, so "2026-09-03T00:00:00" becomes "2026-09-03",
        // while shorter strings pass through unchanged.
        static string D(string v) => v.Length >= 10 ? v[..10] : v;

        var list = new List<PTermEvent>();
        foreach (var t in terms)
        {
            // One record can yield a term, a half term and any number of PD days. A span missing
            // either end is skipped, and a null PdDays list is treated as empty.
            if (t.StartDate != null && t.EndDate != null)
                list.Add(new PTermEvent
                {
                    Kind = "term", Label = t.TermName ?? "Term",
                    Start = D(t.StartDate), End = D(t.EndDate),
                    AcademicYear = t.AcademicYear,
                });
            if (t.HalfTermStart != null && t.HalfTermEnd != null)
                list.Add(new PTermEvent
                {
                    Kind = "half_term", Label = "Half term",
                    Start = D(t.HalfTermStart), End = D(t.HalfTermEnd),
                    AcademicYear = t.AcademicYear,
                });
            foreach (var pd in t.PdDays ?? new List<string>())
                list.Add(new PTermEvent
                {
                    Kind = "pd_day", Label = "PD day",
                    Start = D(pd), End = D(pd), AcademicYear = t.AcademicYear,
                });
        }
        return list;
    }

    public override void ApplyDesignData()
    {
        // Fixing now at 14 Oct 2026 makes Autumn 1 the current row and shows the half term as "in
        // 12 days".
        PDates.FixedNow = new DateTime(2026, 10, 14, 11, 40, 0);
        Build(new PTermCalendar
        {
            NextEvent = new PTermEvent
            {
                Kind = "half_term", Label = "Half term",
                Start = "2026-10-26", End = "2026-10-30", AcademicYear = 2026,
            },
            Segments = new List<PTermEvent>
            {
                new() { Kind = "term", Label = "Autumn 1", Start = "2026-09-03", End = "2026-10-23", AcademicYear = 2026 },
                new() { Kind = "half_term", Label = "Half term", Start = "2026-10-26", End = "2026-10-30", AcademicYear = 2026 },
                new() { Kind = "term", Label = "Autumn 2", Start = "2026-11-02", End = "2026-12-18", AcademicYear = 2026 },
                new() { Kind = "pd_day", Label = "PD day", Start = "2026-11-20", End = "2026-11-20", AcademicYear = 2026 },
                new() { Kind = "break", Label = "Christmas break", Start = "2026-12-21", End = "2027-01-01", AcademicYear = 2026 },
                new() { Kind = "term", Label = "Spring 1", Start = "2027-01-04", End = "2027-02-12", AcademicYear = 2026 },
            },
        }, new List<PTermDate>());
    }
}
