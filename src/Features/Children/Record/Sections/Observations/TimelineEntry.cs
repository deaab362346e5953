using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>One event on the daily record's timeline: a mood check-in, an observation or a burst
/// of photos, placed by its time.</summary>
public sealed class TimelineEntry
{
    private TimelineEntry(DateTimeOffset? at)
    {
        // Events without a time go to the end of the day.
        SortKey = at ?? DateTimeOffset.MaxValue;
        TimeLabel = at is { } t ? Formats.Time(t) : "";
    }

    public static TimelineEntry Checkin(MoodCheckinRow c) => new(c.At)
    {
        IsCheckin = true,
        Title = Loc.T("child-sec-observations.daily.checkin", (c.Mood ?? "").Trim(), c.Emoji ?? ""),
    };

    public static TimelineEntry ForObservation(ObservationItem item) => new(item.Row.CreatedAt)
    {
        Observation = item,
    };

    /// <summary>Photos open only when the day has notes to open them with.</summary>
    public static TimelineEntry ForPhotos(IReadOnlyList<PhotoThumb> thumbs, bool actionable, Action<PhotoThumb> open) =>
        new(thumbs.Count > 0 ? thumbs[0].Row.CreatedAt : null)
        {
            Photos = thumbs,
            PhotosCaption = thumbs.Count == 1
                ? Loc.T("child-sec-observations.daily.photos_one")
                : Loc.T("child-sec-observations.daily.photos", thumbs.Count),
            OpenPhotoCommand = actionable ? new RelayCommand<PhotoThumb>(t => { if (t is not null) open(t); }) : null,
        };

    public DateTimeOffset SortKey { get; }
    public string TimeLabel { get; }

    /// <summary>The last entry of the day draws no rail below its node.</summary>
    public bool IsLast { get; set; }
    public bool ShowRail => !IsLast;

    public bool IsCheckin { get; private init; }
    public MaterialIconKind Icon => MaterialIconKind.EmoticonOutline;
    public string Title { get; private init; } = "";

    public ObservationItem? Observation { get; private init; }
    public bool IsObservation => Observation is not null;

    public IReadOnlyList<PhotoThumb> Photos { get; private init; } = [];
    public bool IsPhoto => Photos.Count > 0;
    public string PhotosCaption { get; private init; } = "";
    public ICommand? OpenPhotoCommand { get; private init; }
}
