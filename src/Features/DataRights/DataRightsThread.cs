using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.DataRights;

/// <summary>
/// Data-rights requests, such as erasure and access, sent as support messages.
/// Builds the message with a reference and a due date, and reads the requests
/// and their replies back out of a support thread. Older Android requests that
/// carry no reference are recognised by their marker and read as erasure.
/// </summary>
public static partial class DataRightsThread
{
    /// <summary>
    /// Thirty-two symbols, with I, O, 0 and 1 left out. Keep this in step with the character class
    /// in RefPattern. A symbol the pattern does not accept makes Parse pass the request over.
    /// </summary>
    private const string RefAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    // DR-X-NNNNNN written by us, pulled out of the middle of a sentence.
    [GeneratedRegex(@"\bDR-([ACEROP])-([A-HJ-NP-Z2-9]{6})\b")]
    private static partial Regex RefPattern();

    /// <summary>
    /// Matched anywhere in the body, in any case, and only when no reference with a known letter is
    /// found.
    /// </summary>
    private const string LegacyAndroidErasureMarker = "(submitted via Data Rights)";

    // Due dates are worked out on the UK clock. Windows keeps the id under its own name.
    private static readonly TimeZoneInfo UkZone = FindUkZone();

    private static TimeZoneInfo FindUkZone()
    {
        foreach (string id in new[] { "Europe/London", "GMT Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch { /* try the next id */ }
        }
        return TimeZoneInfo.Local; // less right than UK, but better than a crash
    }

    /// <summary>The UK calendar date a moment falls on.</summary>
    public static DateTime UkDate(DateTimeOffset moment) =>
        TimeZoneInfo.ConvertTime(moment, UkZone).Date;

    /// <summary>
    /// One calendar month out on the UK clock, then pushed past the weekend.
    /// </summary>
    public static DateTime DueDate(DateTimeOffset receivedAt)
    {
        // AddMonths clamps to the end of the month, so a request received 31 Jan 2025 is due
        // Friday 28 Feb. A Saturday or Sunday result moves to Monday, and nothing else is skipped.
        var due = UkDate(receivedAt).AddMonths(1);
        while (due.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) due = due.AddDays(1);
        return due;
    }

    /// <summary>Calendar days still open; negative once overdue.</summary>
    public static int DaysUntil(DateTime due, DateTimeOffset now) =>
        (int)(due - UkDate(now)).TotalDays;

    /// <summary>
    /// Takes a date already on the UK calendar, such as a DueDate result, so there is no zone
    /// conversion here. The three formatters below convert an instant to UK time first.
    /// </summary>
    public static string FormatDate(DateTime d) =>
        d.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);

    public static string FormatDateTime(DateTimeOffset d) =>
        TimeZoneInfo.ConvertTime(d, UkZone).ToString("ddd d MMM yyyy, HH:mm", System.Globalization.CultureInfo.CurrentCulture);

    public static string FormatDayMonth(DateTimeOffset d) =>
        TimeZoneInfo.ConvertTime(d, UkZone).ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture);

    public static string FormatShortDate(DateTimeOffset d) =>
        TimeZoneInfo.ConvertTime(d, UkZone).ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);

    public static string NewReference(RightDefinition right)
    {
        var sb = new StringBuilder(6);
        for (int i = 0; i < 6; i++)
            sb.Append(RefAlphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(RefAlphabet.Length)]);
        // The letter must be one of A, C, E, R, O or P and known to RightDefinition.ByLetter, or
        // Parse cannot read the kind back.
        return $"DR-{right.Letter}-{sb}";
    }

    /// <summary>The text sent. Plain and self-contained — the reference in it is what
    /// <see cref="Parse"/> reads the request's kind back from.</summary>
    public static string BuildMessage(RightDefinition right, string reference, string details, bool aboutChild, DateTime due)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Loc.T("data-rights.msg.header", right.Title, right.Legal));
        // ExtractDetails starts after the first line holding the reference, so the reference has
        // to stay on a line above the details.
        sb.AppendLine(Loc.T("data-rights.msg.ref", reference, FormatDate(due)));
        if (aboutChild) sb.AppendLine(Loc.T("data-rights.msg.about_child"));
        sb.AppendLine();
        sb.AppendLine(right.AskFor(aboutChild));
        if (!string.IsNullOrWhiteSpace(details)) sb.AppendLine(details.Trim());
        sb.AppendLine();
        sb.Append(Loc.T("data-rights.msg.footer"));
        return sb.ToString();
    }

    /// <summary>
    /// Break a conversation into requests, newest first. The conversation is NOT
    /// one request — "answered" is a different message in it. So this pairs each
    /// data-rights message with the reply to it rather than calling the thread one
    /// request.
    /// </summary>
    public static List<DataRightsRequest> Parse(SupportMineResponse thread)
    {
        // Messages whose time cannot be parsed are dropped entirely. Sorting oldest first lets the
        // staff search find the earliest reply, and the Reverse at the end gives newest first.
        var messages = thread.Messages
            .Select(m => (m, t: ParseTime(m.CreatedAt)))
            .Where(x => x.t != null)
            .Select(x => (Msg: x.m, At: x.t!.Value))
            .OrderBy(x => x.At)
            .ToList();

        var staff = messages.Where(x => x.Msg.FromStaff).ToList();
        bool closed = thread.Conversation?.IsClosed ?? false;  // the server's word

        var list = new List<DataRightsRequest>();
        foreach (var (m, at) in messages)
        {
            if (m.FromStaff || string.IsNullOrWhiteSpace(m.Body)) continue;
            string body = m.Body!;

            string kind;
            string? reference = null;
            var match = RefPattern().Match(body);
            // Only the first reference in the body counts. A letter the pattern accepts but
            // ByLetter does not know falls through to the legacy marker check.
            var right = match.Success ? RightDefinition.ByLetter(match.Groups[1].Value[0]) : null;
            if (right != null)
            {
                kind = right.Code;
                reference = match.Value;
            }
            else if (body.Contains(LegacyAndroidErasureMarker, StringComparison.OrdinalIgnoreCase))
            {
                kind = "erasure";   // the Android app's older erasure wording
            }
            else continue;          // contact/reports/appeals are not data-rights

            // Reply matched by the SAME reference, else the first staff message after
            // this one — so two erasures sent an hour apart are not collapsed.
            var reply = reference != null
                ? staff.FirstOrDefault(s => s.At >= at && (s.Msg.Body?.Contains(reference, StringComparison.OrdinalIgnoreCase) ?? false))
                : default;
            // A default tuple has a null Msg. Because of the fallback, one staff message can count
            // as the reply to several requests, and a reply stamped at the same time still counts.
            if (reply.Msg == null)
                reply = staff.FirstOrDefault(s => s.At >= at);

            // Legacy rows keep the whole trimmed body as details. The preview is capped at 600
            // characters plus an ellipsis.
            list.Add(new DataRightsRequest
            {
                Kind = kind,
                Reference = reference,
                MessageId = m.Id,
                SentAt = at,
                Details = reference != null ? ExtractDetails(body, reference) : body.Trim(),
                FirstReplyAt = reply.Msg != null ? reply.At : null,
                ReplyPreview = reply.Msg?.Body is { } rb ? Truncate(rb.Trim(), 600) : null,
                ConversationClosed = closed,
            });
        }
        list.Reverse(); // newest first
        return list;
    }

    /// <summary>The detail block sits between the reference line and the signature.</summary>
    public static string ExtractDetails(string body, string reference)
    {
        var lines = body.Replace("\r\n", "\n").Split('\n').ToList();
        // This is case-sensitive, as the pattern is. When the reference is not found this gives
        // -1, and Skip(0) then keeps the whole body.
        int t = lines.FindIndex(l => l.Contains(reference, StringComparison.Ordinal));
        var after = lines.Skip(t + 1).ToList();
        // The signature opens with an em dash; the last such line ends the details.
        int sig = after.FindLastIndex(l => l.TrimStart().StartsWith('—'));
        // Taking the last em dash line keeps dashes that open lines inside the details themselves.
        if (sig >= 0) after = after.Take(sig).ToList();
        return string.Join("\n", after).Trim();
    }

    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..max].TrimEnd() + "…" : s;

    /// <summary>
    /// A time with no offset is read as UTC. Null or unreadable text gives null.
    /// </summary>
    public static DateTimeOffset? ParseTime(string? s) =>
        DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : (DateTimeOffset?)null;
}

/// <summary>
/// How the UI shows a request. Derived, never stored — the state is worked out from
/// the request and the clock. Kept desktop-side rather than pushed onto the contract
/// model so the shared record doesn't grow view fields nobody else wants.
/// </summary>
public sealed class RequestRow
{
    /// <summary>At or inside five days it moves into "due soon" colouring.</summary>
    private const int DueSoonDays = 5;

    public RequestRow(DataRightsRequest r, DateTimeOffset now)
    {
        Source = r;
        // An unknown kind shows as the first right rather than failing.
        Right = RightDefinition.ByCode(r.Kind) ?? RightDefinition.All[0];
        Due = DataRightsThread.DueDate(r.SentAt);
        DaysLeft = DataRightsThread.DaysUntil(Due, now);
        // Order matters here: closed outranks a reply, and a reply outranks the clock. With no
        // reply, 5 days left is DueSoon, 6 is Waiting and -1 is Overdue.
        State = r.ConversationClosed ? RequestState.Closed
              : r.FirstReplyAt != null ? RequestState.Replied
              : DaysLeft < 0 ? RequestState.Overdue
              : DaysLeft <= DueSoonDays ? RequestState.DueSoon
              : RequestState.Waiting;
    }

    public DataRightsRequest Source { get; }
    public RightDefinition Right { get; }
    public DateTime Due { get; }
    public int DaysLeft { get; }
    public RequestState State { get; }

    // ---- row facts -------------------------------------------------------
    public string Title => Right.Title;
    public string Legal => Right.Legal;
    public MaterialIconKind Icon => Right.Icon;

    public string? Reference => Source.Reference;
    public bool HasReference => Source.Reference != null;
    /// <summary>
    /// The reference the parent was given, or a localised label for the Android
    /// pre-reference rows.
    /// </summary>
    public string ReferenceText => Source.Reference ?? Loc.T("data-rights.detail.legacy_ref");

    public string SentShort => DataRightsThread.FormatShortDate(Source.SentAt);
    public string SentLong => DataRightsThread.FormatDateTime(Source.SentAt);

    public string DueShort => Due.ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
    public string DueLong => DataRightsThread.FormatDate(Due);

    /// <summary>"34 days left", "Overdue by 3 days" or "Answered 4 Jun" — localised.</summary>
    public string DueHint => State switch
    {
        RequestState.Replied or RequestState.Closed when Source.FirstReplyAt is { } at =>
            Loc.T("data-rights.answered", DataRightsThread.FormatDayMonth(at)),
        RequestState.Closed => Loc.T("data-rights.status.closed"),
        _ when DaysLeft == 0 => Loc.T("data-rights.due_today"),
        _ when DaysLeft == 1 => Loc.T("data-rights.days_left_one"),
        _ when DaysLeft > 1 => Loc.T("data-rights.days_left_many", DaysLeft),
        _ when DaysLeft == -1 => Loc.T("data-rights.overdue_one"),
        _ => Loc.T("data-rights.overdue_many", -DaysLeft),
    };

    public string StatusText => State switch
    {
        RequestState.Waiting => Loc.T("data-rights.status.waiting"),
        RequestState.DueSoon => Loc.T("data-rights.status.due_soon"),
        RequestState.Overdue => Loc.T("data-rights.status.overdue"),
        RequestState.Replied => Loc.T("data-rights.status.replied"),
        _ => Loc.T("data-rights.status.closed"),
    };

    public bool IsTeal => State == RequestState.Waiting;
    public bool IsWarn => State == RequestState.DueSoon;
    public bool IsErr => State == RequestState.Overdue;
    public bool IsOk => State == RequestState.Replied;

    public string ReplyText => Source.FirstReplyAt is { } at
        ? DataRightsThread.FormatDateTime(at)
        : Loc.T("data-rights.detail.no_reply");

    public string? ReplyPreview => Source.ReplyPreview;
    public bool HasReply => !string.IsNullOrWhiteSpace(Source.ReplyPreview);

    /// <summary>What was asked for — falls back to the right's own description for
    /// rows that carry no details.</summary>
    public string Details => string.IsNullOrWhiteSpace(Source.Details) ? Right.Ask : Source.Details!;

    /// <summary>Countdown only means something before an answer has arrived.</summary>
    public bool ShowCountdown => State is RequestState.Waiting or RequestState.DueSoon or RequestState.Overdue;

    public bool IsClosed => State == RequestState.Closed;
    public bool IsOpen => State != RequestState.Closed;
}
