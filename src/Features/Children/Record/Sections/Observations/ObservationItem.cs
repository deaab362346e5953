/*
 * Builds one timeline row's display values from an ObservationRow, the author name and that day's
 * photo count. All values are computed once in the constructor, so bindings read fixed strings and
 * flags. Date and time text come from ObsDates and Formats, mood and zone text from Moods and
 * Zones, and the row colour comes from the mood score through the Toned override. The Open command
 * passes the item to the callback given at construction, and does nothing when that callback is
 * null.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>One row in the observation timeline. Clicking opens it.</summary>
public sealed partial class ObservationItem : Toned
{
    private readonly Action<ObservationItem>? _open;

    public ObservationItem(ObservationRow row, string author, int photosThatDay, Action<ObservationItem>? open)
    {
        Row = row;
        Author = author;
        PhotoCount = photosThatDay;
        _open = open;

        DateText = row.Day is { } day ? ObsDates.Date(day) : "";

        // `created_at` may be missing; then no time is shown.
        var at = row.CreatedAt is { } utc ? Formats.Time(utc) : null;
        // With both a day and a time this is the localized pair of short weekday and time. A day
        // alone gives the weekday, a time alone gives the time, and neither gives an empty string.
        WeekdayText = row.Day is { } d
            ? at is not null ? Loc.T("child-sec-observations.pair", ObsDates.ShortWeekday(d), at)
                             : ObsDates.ShortWeekday(d)
            : at ?? "";
        TimeText = at ?? "";

        Excerpt = ObservationText.Plain(row.Content);
        // An empty plain-text result is replaced by the localized placeholder before SearchText is
        // built, so the placeholder is searchable too.
        if (Excerpt.Length == 0) Excerpt = Loc.T("child-sec-observations.no_text");

        MoodPill = Moods.Pill(row);
        // Whitespace-only curriculum counts as no area, which makes HasArea false.
        Area = string.IsNullOrWhiteSpace(row.Curriculum) ? null : row.Curriculum.Trim();
        ZoneLabel = Zones.Label(row.Zone);
        ZoneTone = Zones.Tone(row.Zone);

        PhotoText = photosThatDay.ToString(Formats.Culture);
        // A count of exactly 1 uses the singular key; 0 and every other count go to the plural key
        // with the number.
        PhotoTooltip = photosThatDay == 1
            ? Loc.T("child-sec-observations.photos.tooltip_one")
            : Loc.T("child-sec-observations.photos.tooltip", photosThatDay);
        AuthorTooltip = Loc.T("child-sec-observations.author.tooltip", author);
        OpenTooltip = Loc.T("child-sec-observations.open.tooltip", DateText);

        // Null parts such as a missing area or zone join as empty strings, so the remaining text
        // is still searchable.
        SearchText = string.Join(' ',
            Excerpt, Area, ZoneLabel, row.MoodLabel, author, row.LearningObjective, DateText)
            .ToLowerInvariant();
    }

    public ObservationRow Row { get; }
    public string Author { get; }
    public int PhotoCount { get; }

    // ── Values ────────────────────────────────────────────────────────────
    public string DateText { get; }
    public string WeekdayText { get; }
    /// <summary>
    /// If WeekdayText is empty this is just the date; otherwise the date is paired with
    /// WeekdayText, which may already include the time.
    /// </summary>
    public string InlineDate =>
        string.IsNullOrEmpty(WeekdayText) ? DateText : Loc.T("child-sec-observations.pair", DateText, WeekdayText);
    public string TimeText { get; }
    public string Excerpt { get; }
    public string? MoodPill { get; }
    public bool HasMood => MoodPill is not null;
    public string? Area { get; }
    public bool HasArea => Area is not null;
    public string? ZoneLabel { get; }
    public bool HasZone => ZoneLabel is not null;
    public ObsTone ZoneTone { get; }
    /// <summary>
    /// There is no flag for Neutral, so all four flags are false for a missing or unrecognised
    /// zone.
    /// </summary>
    public bool ZoneIsOk => ZoneTone == ObsTone.Ok;
    public bool ZoneIsTeal => ZoneTone == ObsTone.Teal;
    public bool ZoneIsWarn => ZoneTone == ObsTone.Warn;
    public bool ZoneIsErr => ZoneTone == ObsTone.Err;
    public bool HasPhotos => PhotoCount > 0;
    public string PhotoText { get; }
    public string PhotoTooltip { get; }
    public string AuthorTooltip { get; }
    public string OpenTooltip { get; }

    internal string SearchText { get; }

    /// <summary>The row's tone follows its mood score.</summary>
    protected override ObsTone ToneValue => Moods.ToneFor(Row.Score);

    // ── Commands ──────────────────────────────────────────────────────────
    [RelayCommand] private void Open() => _open?.Invoke(this);
}
