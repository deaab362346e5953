using System;
using System.Globalization;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Consent.Admin
{
    /// <summary>
    /// Formatting helpers for the consent console.
    /// </summary>
    internal static class ConsentFormat
    {
        /// <summary>
        /// Read on every use, so output follows the culture current at call time.
        /// </summary>
        private static CultureInfo C => CultureInfo.CurrentCulture;

        /// <summary>
        /// Parses an instant; text without an offset is taken as UTC.
        /// </summary>
        /// <param name="raw">Instant text in UTC or with an explicit offset.</param>
        /// <returns>Parsed instant, or null when the text is empty or invalid.</returns>
        public static DateTimeOffset? Instant(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) { return null; }
            // Invariant culture keeps parsing independent of the user's locale. AssumeUniversal
            // makes text without an offset UTC rather than local.
            return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite
                | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
        }

        /// <summary>
        /// Reads a business date, either as a plain date or as an instant whose local date is kept.
        /// </summary>
        /// <param name="raw">Date text (yyyy-MM-dd) or an instant from which the local date is kept.</param>
        /// <returns>The date, or null when it cannot be determined.</returns>
        public static DateOnly? Date(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) { return null; }
            // The plain date is tried first. Read as an instant it would be midnight UTC, and
            // converting that to local time lands on the previous day in zones behind UTC.
            if (DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d))
            {
                return d;
            }
            if (Instant(raw) is { } i)
            {
                // An instant keeps the date it has on the local clock, not its UTC date.
                return DateOnly.FromDateTime(i.ToLocalTime().DateTime);
            }
            return null;
        }

        /// <summary>
        /// Local date, read anew on each access.
        /// </summary>
        public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

        /// <summary>
        /// "12 Nov", and the year if it is not the current one.
        /// </summary>
        /// <param name="d">Date to format.</param>
        /// <returns>A compact day (and month, and year if needed) label.</returns>
        public static string ShortDate(DateOnly d) =>
            d.ToString(d.Year == Today.Year ? "d MMM" : "d MMM yyyy", C);

        /// <summary>
        /// Same, from an instant (converted to local).
        /// </summary>
        /// <param name="raw">Instant text in UTC or with an explicit offset.</param>
        /// <returns>A compact day label, or empty.</returns>
        public static string ShortDate(string? raw) =>
            Instant(raw) is { } i ? ShortDate(DateOnly.FromDateTime(i.ToLocalTime().DateTime)) : "";

        /// <summary>
        /// From an instant: the time with a "today" label if it is today, a "yesterday" label if
        /// yesterday, otherwise day and month with the time. All in local time.
        /// </summary>
        /// <param name="raw">Instant text in UTC or with an explicit offset.</param>
        /// <returns>A relative timestamp label, or empty.</returns>
        public static string DateTimeLabel(string? raw)
        {
            if (Instant(raw) is not { } i)
            {
                return "";
            }
            var local = i.ToLocalTime();
            var day = DateOnly.FromDateTime(local.DateTime);
            // 24-hour time in the current culture.
            var hm = local.ToString("HH:mm", C);
            if (day == Today)
            {
                return Loc.T("consent-admin.when.today", hm);
            }
            if (day == Today.AddDays(-1))
            {
                return Loc.T("consent-admin.when.yesterday", hm);
            }
            return ShortDate(day) + " " + hm;
        }

        /// <summary>
        /// Whether the deadline has passed.
        /// </summary>
        /// <param name="deadline">Deadline text (yyyy-MM-dd) or an instant.</param>
        /// <returns>True if the deadline is strictly in the past; otherwise false.</returns>
        public static bool IsOverdue(string? deadline) =>
            Date(deadline) is { } d && d < Today;

        /// <summary>
        /// The line for the reply deadline: due today, due tomorrow, due on a given day, or
        /// overdue since a given day.
        /// </summary>
        /// <param name="deadline">Deadline text (yyyy-MM-dd) or an instant.</param>
        /// <returns>A friendly due/overdue label, or null when it cannot be parsed.</returns>
        public static string? DeadlineLabel(string? deadline) =>
            Date(deadline) is { } d ? DeadlineLabel(d) : null;

        /// <summary>
        /// Same, from a date already in hand.
        /// </summary>
        /// <param name="d">Business date to describe.</param>
        /// <returns>A friendly due/overdue label.</returns>
        public static string DeadlineLabel(DateOnly d)
        {
            // Read once so all comparisons use the same day even if midnight passes during the
            // call.
            var today = Today;
            if (d == today)
            {
                return Loc.T("consent-admin.deadline.today");
            }
            if (d == today.AddDays(1))
            {
                return Loc.T("consent-admin.deadline.tomorrow");
            }
            // Checked after today and tomorrow, so the overdue label only ever names a past day,
            // and a deadline of today is not overdue.
            if (d < today)
            {
                return Loc.T("consent-admin.deadline.overdue", ShortDate(d));
            }
            // A later day this year shows the weekday; another year shows the year instead.
            return Loc.T("consent-admin.deadline.due",
                d.ToString(d.Year == today.Year ? "ddd d MMM" : "d MMM yyyy", C));
        }

        /// <summary>
        /// The letters of an avatar: the first letters of the first and last words of the name.
        /// </summary>
        /// <param name="name">Full name, possibly empty.</param>
        /// <returns>One or two uppercase initials, or "?" when the name is empty.</returns>
        public static string Initials(string? name)
        {
            // Splits on spaces only, so tabs or line breaks stay inside a word. Empty entries are
            // dropped, so every part has at least one character for the slices below.
            var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Middle words are ignored: "first middle last" gives "FL", and a single word gives
            // one letter.
            return parts.Length switch
            {
                0 => "?",
                1 => parts[0][..1].ToUpperInvariant(),
                _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
            };
        }

        /// <summary>
        /// Localized plural: the <c>_one</c> variant of the key when the count is 1, the base
        /// key otherwise.
        /// </summary>
        /// <param name="key">Base message id; <c>_one</c> is chosen when <paramref name="n"/> is 1.</param>
        /// <param name="n">The count being pluralized on.</param>
        /// <param name="args">Extra message arguments.</param>
        /// <returns>The plural-matched localized value.</returns>
        public static string Plural(string key, int n, params object[] args) =>
            Loc.T(n == 1 ? key + "_one" : key, args);

        /// <summary>
        /// Collapses all whitespace and line breaks into single spaces.
        /// </summary>
        /// <param name="text">Note text with arbitrary internal whitespace and line breaks.</param>
        /// <returns>The same words separated by single spaces.</returns>
        public static string OneLine(string? text) =>
            string.Join(' ', (text ?? "")
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
