using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>
/// The mood section: how the child has been over the last four weeks, three months, or all of the
/// record. A chip strip with its three ranges, underneath it the day-count line and the basis
/// line, then a curve of the child's day. The curve and the number and the basis come off the same
/// days, so they never disagree about how many of them there are.
/// </summary>
[ChildRecordSection("mood", Order = 32, SideColumn = true)]
public sealed partial class MoodSectionViewModel : ObservationSectionBase
{
    public enum MoodRange
    {
        Weeks4,
        Months3,
        All,
    }

    private List<MoodPoint> _allPoints = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Is4Weeks), nameof(Is3Months), nameof(IsAll))]
    private MoodRange _range = MoodRange.Months3;

    [ObservableProperty]
    private IReadOnlyList<MoodPoint>? _points;

    [ObservableProperty]
    private DateOnly _from;

    [ObservableProperty]
    private DateOnly _to;

    [ObservableProperty]
    private string _fromText = "";

    [ObservableProperty]
    private string _toText = "";

    [ObservableProperty]
    private string _averageText = "";

    [ObservableProperty]
    private string _averageLabel = "";

    [ObservableProperty]
    private string? _trendText;

    [ObservableProperty]
    private string _basisText = "";

    [ObservableProperty]
    private bool _showRanges;

    [ObservableProperty]
    private bool _trendUp;

    [ObservableProperty]
    private bool _trendDown;

    [ObservableProperty]
    private bool _trendFlat;

    public override string TitleKey => "child-sec-observations.mood.title";

    public bool Is4Weeks => Range == MoodRange.Weeks4;

    public bool Is3Months => Range == MoodRange.Months3;

    public bool IsAll => Range == MoodRange.All;

    public bool HasTrend => TrendText is not null;

    [RelayCommand]
    private void Show4Weeks() => Range = MoodRange.Weeks4;

    [RelayCommand]
    private void Show3Months() => Range = MoodRange.Months3;

    [RelayCommand]
    private void ShowAll() => Range = MoodRange.All;

    protected override Task ApplyDataAsync(ChildObservationData data)
    {
        Build(data);
        return Task.CompletedTask;
    }

    public override void ApplyDesignData()
    {
        EnsureDesignChild();
        Build(ObservationsDesign.Data());
    }

    /// <summary>
    /// One point per day that has anything to say about how the child is. A day with nothing is not
    /// a point, it is a gap, so the curve breaks there instead of sinking.
    /// </summary>
    private void Build(ChildObservationData data)
    {
        IEnumerable<(DateOnly day, int score, bool checkin)> readings =
            data.Observations.Where(o => o.Day.HasValue && o.Score.HasValue)
                .Select(o => (o.Day!.Value, o.Score!.Value, false))
                .Concat(
                    data.Checkins.Where(c => c.Day.HasValue && c.Score.HasValue)
                        .Select(c => (c.Day!.Value, c.Score!.Value, true)));

        _allPoints = readings
            .GroupBy(x => x.day)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // Observations and check-ins count equally within a day.
                double average = g.Average(x => x.score);
                int observations = g.Count(x => !x.checkin);
                int checkins = g.Count(x => x.checkin);
                string description = Loc.T(
                    "child-sec-observations.mood.point",
                    ObsDates.LongDate(g.Key), average.ToString("0.#", Formats.Culture),
                    Moods.LabelFor((int)Math.Round(average, MidpointRounding.AwayFromZero)),
                    Basis(observations, checkins));
                return new MoodPoint(g.Key, average, observations, checkins, description);
            })
            .ToList();

        IsEmpty = _allPoints.Count == 0;
        // Days from the first reading to today. ShowRanges needs at least 28, which is as much as
        // the four-week window covers.
        int span = _allPoints.Count == 0 ? 0 : ObsDates.Today.DayNumber - _allPoints[0].Day.DayNumber;
        ShowRanges = span > 27;

        // Each load picks the range again: a record spanning 90 days or less shows all of it, a
        // longer one shows three months. Assigning a different Range raises OnRangeChanged, which
        // slices; an equal value raises nothing, so Slice is called directly.
        MoodRange fit = span <= 90 ? MoodRange.All : MoodRange.Months3;
        if (Range != fit)
            Range = fit;               // raises the change to Slice
        else
            Slice();
    }

    /// <summary>
    /// How many observations and how many check-ins one day's average is made of, said once, so
    /// that singular and plural are split in exactly one place.
    /// </summary>
    private static string Basis(int observations, int checkins)
    {
        string obs = observations == 1
            ? Loc.T("child-sec-observations.mood.basis_obs_one")
            : Loc.T("child-sec-observations.mood.basis_obs", observations);
        string chk = checkins == 1
            ? Loc.T("child-sec-observations.mood.basis_chk_one")
            : Loc.T("child-sec-observations.mood.basis_chk", checkins);
        // Never called with both counts zero, since every day has at least one reading.
        return observations > 0
            ? (checkins > 0 ? Loc.T("child-sec-observations.mood.basis_both", obs, chk) : obs)
            : chk;
    }

    /// <summary>Cuts the record down to the chosen range and says what that is, in words.</summary>
    private void Slice()
    {
        if (_allPoints.Count == 0)
        {
            // Null means no readings at all; an empty list means only the chosen range is empty.
            Points = null;
            return;
        }

        DateOnly today = ObsDates.Today;
        DateOnly start = Range switch
        {
            MoodRange.Weeks4 => today.AddDays(-27),
            MoodRange.Months3 => today.AddMonths(-3).AddDays(1),
            _ => _allPoints[0].Day,
        };

        List<MoodPoint> shown = _allPoints.Where(p => p.Day >= start).ToList();
        From = shown.Count > 0 ? shown[0].Day : start;
        To = today;
        FromText = ObsDates.DayMonth(From);
        ToText = To == today ? Loc.T("child-sec-observations.mood.today") : ObsDates.DayMonth(To);
        Points = shown;

        if (shown.Count == 0)
        {
            AverageText = Loc.T("child-sec-observations.mood.no_average");
            AverageLabel = "";
            BasisText = Loc.T("child-sec-observations.mood.range_empty");
            TrendText = null;
            return;
        }

        // This averages the daily averages, so a day with many readings weighs no more than a day
        // with one.
        double average = shown.Average(p => p.Score);
        AverageText = average.ToString("0.0", Formats.Culture);
        // Away from zero, so 2.5 labels as 3 rather than the default to-even 2.
        AverageLabel = Moods.LabelFor((int)Math.Round(average, MidpointRounding.AwayFromZero));

        int obsCount = shown.Sum(p => p.Observations);
        int chkCount = shown.Sum(p => p.Checkins);
        string basis = Basis(obsCount, chkCount);
        BasisText = shown.Count == 1
            ? Loc.T("child-sec-observations.mood.days_one", basis)
            : Loc.T("child-sec-observations.mood.days", shown.Count, basis);

        // All three flags are cleared first, so at most one is ever set.
        TrendUp = TrendDown = TrendFlat = false;
        // Fewer than four days give no trend, and HasTrend turns false.
        if (shown.Count >= 4)
        {
            // With an odd count the middle day falls in neither half: five days compare the last
            // two with the first two.
            int half = shown.Count / 2;
            double change = shown.Skip(shown.Count - half).Average(p => p.Score)
                            - shown.Take(half).Average(p => p.Score);
            // A change of 0.35 or more either way counts as rising or falling; anything smaller is
            // steady.
            if (change >= 0.35) { TrendText = Loc.T("child-sec-observations.mood.trend_up"); TrendUp = true; }
            else if (change <= -0.35) { TrendText = Loc.T("child-sec-observations.mood.trend_down"); TrendDown = true; }
            else { TrendText = Loc.T("child-sec-observations.mood.trend_flat"); TrendFlat = true; }
        }
        else
        {
            TrendText = null;
        }
    }

    partial void OnRangeChanged(MoodRange value) => Slice();

    partial void OnTrendTextChanged(string? value) => OnPropertyChanged(nameof(HasTrend));
}
