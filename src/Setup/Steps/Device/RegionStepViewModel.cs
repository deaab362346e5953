using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Setup.Engine;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

/// <summary>Region and time.</summary>
///
/// <para>
/// Books: Oxford Design Principles §Operate devices in context - <i>"The technology should help
/// you adapt the appliance to your needs. For instance, you can make adjustments to the time,
/// language, audio volume, and content, and then save your settings."</i> Microsoft Inclusive
/// Mental Health §6 - defaults, "Customize time zone and date settings."
/// </para>
///
/// <para>
/// Every preference here is <b>device input only</b> - none of them influences what we recommend.
/// They only say how this app's own clock reads and prints what we already chose.
/// </para>
///
/// <para>EVERY control feeds the preview beneath it. A row of radio buttons in an empty window does
/// not create confidence; a column of sample lines does.</para>
[SetupStep("region", Phase = SetupPhase.Device, Order = 3)]
public sealed partial class RegionStepViewModel : DeviceStepBase, ISetupStepExit
{
    public override string TitleKey => "setup-device.region.rail";

    public override string IconKind => "Earth";

    /// <summary>Nothing to fill in - both values fall back to what this Mac already uses. We still
    /// SAVE them when she leaves, so the app holds a value even if she never changes it.</summary>
    public override bool CanContinue => true;

    // ───────────────────────── zone ─────────────────────────

    /// <summary>Every zone on this Mac. Built once - <see cref="TimeZoneInfo.GetSystemTimeZones"/>
    /// is around two hundred entries and reading it per keystroke of her search is pointless.</summary>
    private readonly List<ZoneOption> _zones;

    /// <summary>The zone she chose, or <c>null</c> when she chose not to choose - which is the same
    /// thing as following this Mac, kept as null so the two cannot disagree.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(FollowsSystem),
        nameof(ZoneTitle),
        nameof(ZoneSubtitle)
    )]
    private ZoneOption? _chosenZone;

    /// <summary>The highlighted row in the sheet. Kept SEPARATE from <see cref="ChosenZone"/>: a row
    /// highlighted while filtering is a suggestion, and we must not write a zone she never picked.</summary>
    [ObservableProperty]
    private ZoneOption? _selectedZoneRow;

    [ObservableProperty]
    private bool _isZonePickerOpen;

    [ObservableProperty]
    private string _zoneWarning = null!;

    /// <summary>The rows under the search box, already filtered.</summary>
    public ObservableCollection<ZoneOption> VisibleZones { get; } = [];

    /// <summary>What she has typed into the search box - filters <see cref="VisibleZones"/>.</summary>
    [ObservableProperty]
    private string _zoneQuery = "";

    /// <summary>True while no zone is chosen, so the app follows this Mac's own zone.</summary>
    public bool FollowsSystem => ChosenZone == null;

    /// <summary>The zone the preview reads in. Following the system means following
    /// <see cref="TimeZoneInfo.Local"/> itself, so her Mac's own zone changes flow straight through
    /// to this app's clock - which is exactly what "follow system" has to mean.</summary>
    public TimeZoneInfo EffectiveZone => ChosenZone?.Zone ?? TimeZoneInfo.Local;

    /// <summary>The primary line of the zone row - the zone itself when she chose one, "this Mac's
    /// setting" when not. Computed, with <see cref="NotifyPropertyChangedForAttribute"/> keeping it
    /// in step with the property it reads.</summary>
    public string ZoneTitle =>
        FollowsSystem ? Loc.T("setup-device.region.zone_system") : ChosenZone!.Display;

    public string ZoneSubtitle =>
        FollowsSystem
            ? TimeZoneInfo.Local.DisplayName
            : Loc.T("setup-device.region.zone_chosen");

    public bool NoZoneMatches => VisibleZones.Count == 0;

    // ───────────────────────── date and time ─────────────────────────

    /// <summary>Live rather than fed-to-field: the person who reads at a glance should see a
    /// reflection of every change immediately, and a save button between choosing <i>10:09</i>
    /// and seeing it happen is exactly the kind of gap to avoid.</summary>
    [ObservableProperty]
    private DateFormatOption _selectedDate = null!;

    [ObservableProperty]
    private ChoiceOption _selectedClock = null!;

    [ObservableProperty]
    private ChoiceOption _selectedWeek = null!;

    // ───────────────────────── preview ─────────────────────────

    [ObservableProperty]
    private string _previewTime = "";

    [ObservableProperty]
    private string _previewDate = "";

    [ObservableProperty]
    private string _previewLong = "";

    [ObservableProperty]
    private string _previewZone = "";

    public ObservableCollection<DateFormatOption> DateOptions { get; } = [];

    public ObservableCollection<ChoiceOption> ClockOptions { get; } = [];

    public ObservableCollection<ChoiceOption> WeekOptions { get; } = [];

    public ObservableCollection<WeekDayCell> PreviewWeek { get; } = [];

    /// <summary>A fixed moment for design-time previews; <c>null</c> reads the real clock.</summary>
    public DateTime? DesignNow { get; set; }

    /// <summary>
    /// Anything but an explicit "12" counts as 24-hour, including no selection at all, so 24-hour
    /// is the default.
    /// </summary>
    public bool Use24Hour => SelectedClock?.Key != "12";

    public string DatePattern => SelectedDate?.Pattern ?? DeviceFormats.DatePatterns[0];

    public DayOfWeek FirstDay => DeviceFormats.ParseDay(SelectedWeek?.Key);

    /// <summary>Refreshes the preview while this page is open, so the preview is never frozen at
    /// whatever minute she arrived.</summary>
    private DispatcherTimer? _timer;

    /// <summary>Set while the visible rows are being rebuilt, so the highlight that follows is not
    /// taken as her choice.</summary>
    private bool _filtering;

    public RegionStepViewModel()
    {
        _zones = LoadZones();

        var settings = Svc.Settings;

        if (!string.IsNullOrWhiteSpace(settings?.TimeZoneId))
        {
            var zone = DeviceFormats.TryFindZone(settings.TimeZoneId);
            if (zone == null)
            {
                // A saved zone that no longer exists on this Mac - say so, and follow this Mac
                // rather than raising on a setting nobody can fix from here.
                _zoneWarning = Loc.T("setup-device.region.zone_missing", settings.TimeZoneId);
            }
            else if (!DeviceFormats.IsLocal(zone))
            {
                // Falls back to a fresh row when the zone is not in the list, for example when
                // LoadZones could only return the local zone.
                _chosenZone =
                    DeviceFormats.FindZoneRow(_zones, zone, z => z.Zone) ?? new ZoneOption(zone);
            }
        }

        // Without any settings the clock starts at 24-hour.
        BuildOptions(settings?.DateFormat, settings?.Use24HourClock ?? true, settings?.FirstDayOfWeek);
        FilterZones();
        UpdatePreview();
    }

    protected override void OnLanguageChanged()
    {
        // The arguments are read before BuildOptions clears and refills the lists, so the current
        // choices carry over into the rebuilt, relabelled options.
        BuildOptions(DatePattern, Use24Hour, FirstDay.ToString());
        OnPropertyChanged(nameof(ZoneTitle));
        OnPropertyChanged(nameof(ZoneSubtitle));
        UpdatePreview();
    }

    public override Task OnEnterAsync()
    {
        UpdatePreview();

        // Design mode gets no timer, so a fixed DesignNow preview is never refreshed away.
        if (PageViewModel.DesignMode)
            return Task.CompletedTask;

        // Created once and reused on later visits. At ten seconds the preview is at most about ten
        // seconds behind a minute change.
        _timer ??= new DispatcherTimer(
            TimeSpan.FromSeconds(10),
            DispatcherPriority.Background,
            (_, _) => UpdatePreview()
        );

        _timer.Start();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Leaving already stops the timer; this also stops it when the page is exited without
    /// OnLeavingAsync.
    /// </summary>
    public void OnExited() => _timer?.Stop();

    /// <summary>Keep what she has chosen on her way out - nothing here can be invalid, so there is
    /// nothing to stop her leaving over.</summary>
    public override Task<bool> OnLeavingAsync()
    {
        _timer?.Stop();

        // These values are read into locals before the lambda, so UpdateSettings stores them as
        // they are at this moment.
        var zoneId = ChosenZone == null ? null : DeviceFormats.StorableId(ChosenZone.Zone);
        var pattern = DatePattern;
        var use24 = Use24Hour;
        var firstDay = FirstDay.ToString();

        UpdateSettings(s =>
        {
            s.TimeZoneId = zoneId;
            s.DateFormat = pattern;
            s.Use24HourClock = use24;
            s.FirstDayOfWeek = firstDay;
        });

        // Each change is already written into the settings as it happens. They are persisted only
        // here, and all four are written even if none changed.
        SaveSettings();
        return Task.FromResult(true);
    }

    /// <summary>Opening begins every visit with a blank box - the last search is not where she
    /// left off, it is simply where the previous visit happened to end.</summary>
    [RelayCommand]
    private void ToggleZonePicker()
    {
        IsZonePickerOpen = !IsZonePickerOpen;

        if (IsZonePickerOpen)
        {
            // The generated setter stays silent when the query is already empty, so
            // OnZoneQueryChanged may not fire. FilterZones is called directly so the rows are
            // rebuilt either way.
            ZoneQuery = "";
            FilterZones();
        }
    }

    /// <summary>"Follow this Mac's setting" - no zone chosen, so <see cref="TimeZoneInfo.Local"/>
    /// is used directly and keeps tracking the system.</summary>
    [RelayCommand]
    private void FollowSystemZone()
    {
        ChosenZone = null;
        // Choosing to follow the system also clears any warning about a saved zone that is
        // missing.
        ZoneWarning = null!;
        IsZonePickerOpen = false;
    }

    /// <summary>Escape clears the search first and only then lets go of the sheet - a habit from
    /// every system list she has ever used.</summary>
    [RelayCommand]
    private void EscapeZoneSearch()
    {
        if (!string.IsNullOrEmpty(ZoneQuery))
        {
            // Clearing the query refilters through OnZoneQueryChanged, and the sheet stays open.
            ZoneQuery = "";
            return;
        }

        IsZonePickerOpen = false;
    }

    /// <summary>Opens the sheet with a blank search, unless it is already open - a plain method,
    /// not a command.</summary>
    public void OpenZonePicker()
    {
        if (IsZonePickerOpen)
            return;

        IsZonePickerOpen = true;
        // Same as in ToggleZonePicker: an unchanged empty query would not refilter on its own.
        ZoneQuery = "";
        FilterZones();
    }

    /// <summary>Enter takes the first zone still showing - so she can type a few letters and press
    /// return without reaching for the mouse.</summary>
    [RelayCommand]
    private void PickFirstZone()
    {
        var first = VisibleZones.FirstOrDefault();

        if (first != null)
            SelectedZoneRow = first;
    }

    /// <summary>Fills the date, clock and week choices, each with a sample in the display
    /// culture, and selects the ones matching what is passed in.</summary>
    private void BuildOptions(string? datePattern, bool use24, string? firstDay)
    {
        var now = Now();
        // A null or unknown saved pattern falls back to the first pattern. Because of that, the
        // First call below always finds a match.
        var pattern = DeviceFormats.DatePatterns.Contains(datePattern)
            ? datePattern!
            : DeviceFormats.DatePatterns[0];

        DateOptions.Clear();

        foreach (var p in DeviceFormats.DatePatterns)
            DateOptions.Add(new DateFormatOption(p, DeviceFormats.FormatDate(now, p)));

        SelectedDate = DateOptions.First(o => o.Pattern == pattern);

        // An afternoon sample, so the two clock styles visibly differ.
        var sample = now.Date.AddHours(14).AddMinutes(5);

        ClockOptions.Clear();
        ClockOptions.Add(
            new ChoiceOption(
                "24",
                Loc.T("setup-device.region.clock_24"),
                DeviceFormats.FormatTime(sample, true)
            )
        );
        ClockOptions.Add(
            new ChoiceOption(
                "12",
                Loc.T("setup-device.region.clock_12"),
                DeviceFormats.FormatTime(sample, false)
            )
        );
        // Relies on the add order above: index 0 is the "24" option and index 1 is the "12"
        // option.
        SelectedClock = ClockOptions[use24 ? 0 : 1];

        var dayNames = DeviceFormats.DisplayCulture.DateTimeFormat.DayNames;
        var day = DeviceFormats.ParseDay(firstDay);

        WeekOptions.Clear();

        foreach (var d in new[] { DayOfWeek.Monday, DayOfWeek.Sunday, DayOfWeek.Saturday })
            WeekOptions.Add(new ChoiceOption(d.ToString(), Capitalise(dayNames[(int)d]), null));

        // A saved day outside Monday, Sunday and Saturday falls back to Monday, the first option.
        SelectedWeek = WeekOptions.FirstOrDefault(o => o.Key == day.ToString()) ?? WeekOptions[0];
    }

    /// <summary>Rebuilds the rows shown under the search box, then highlights the row of the zone
    /// currently in effect.</summary>
    private void FilterZones()
    {
        // Trimmed, so a query of only spaces shows every zone.
        var query = (ZoneQuery ?? "").Trim();
        // The finally block resets the flag even if rebuilding throws, so later genuine picks are
        // not ignored.
        _filtering = true;

        try
        {
            VisibleZones.Clear();

            foreach (var zone in _zones)
            {
                if (query.Length == 0 || zone.Matches(query))
                    VisibleZones.Add(zone);
            }

            // Only a highlight - _filtering keeps it from being taken as her choice.
            SelectedZoneRow = DeviceFormats.FindZoneRow(VisibleZones, EffectiveZone, z => z.Zone);
        }
        finally
        {
            _filtering = false;
        }

        // NoZoneMatches is computed from the collection, so its change has to be raised by hand
        // after every rebuild.
        OnPropertyChanged(nameof(NoZoneMatches));
    }

    /// <summary>The design moment when one is set, otherwise the current time in the zone in
    /// effect.</summary>
    private DateTime Now() =>
        DesignNow ?? TimeZoneInfo.ConvertTime(DateTime.UtcNow, EffectiveZone);

    /// <summary>Refreshes every preview line, the preview week and the sample next to each date
    /// option. Dates and day names follow the display culture.</summary>
    private void UpdatePreview()
    {
        var now = Now();

        PreviewTime = DeviceFormats.FormatTime(now, Use24Hour);
        PreviewDate = DeviceFormats.FormatDate(now, DatePattern);
        PreviewLong = DeviceFormats.FormatLongDate(now);
        PreviewZone = EffectiveZone.DisplayName;

        // Weekdays here are the chosen first day of week, so picking Sunday actually moves Sunday
        // to the front rather than only labelling what is already there.
        // One NAME per day - Tuesday and Friday share their first two letters and so did their
        // two-letter boxes, which told two different days the same thing. The short name is the
        // identity: visually distinct, and still a name rather than a bullet.
        var names = DeviceFormats.DisplayCulture.DateTimeFormat.AbbreviatedDayNames;

        PreviewWeek.Clear();

        for (var i = 0; i < 7; i++)
        {
            // Wraps past Saturday back to Sunday. With Monday (1) first, i = 6 gives 7 % 7 = 0,
            // Sunday, so the row reads Monday through Sunday.
            var day = (DayOfWeek)(((int)FirstDay + i) % 7);
            PreviewWeek.Add(
                new WeekDayCell(
                    Capitalise(names[(int)day]),
                    isToday: day == now.DayOfWeek,
                    isWeekend: day is DayOfWeek.Sunday or DayOfWeek.Saturday
                )
            );
        }

        // The little date next to each date option reads the same way the rest of the preview does.
        foreach (var option in DateOptions)
            option.Sample = DeviceFormats.FormatDate(now, option.Pattern);
    }

    /// <summary>
    /// Only the first character is changed, using the display culture; the rest is kept as the
    /// culture spells it.
    /// </summary>
    private static string Capitalise(string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], DeviceFormats.DisplayCulture) + s[1..];

    /// <summary>Every time zone this Mac knows, sorted by offset then name, with the system's
    /// display name filled in - <see cref="TimeZoneInfo.DisplayName"/> is what reads the same as
    /// Settings → Date &amp; Time.</summary>
    private static List<ZoneOption> LoadZones()
    {
        try
        {
            return TimeZoneInfo
                .GetSystemTimeZones()
                .Select(z => new ZoneOption(z))
                .OrderBy(z => z.Zone.BaseUtcOffset)
                .ThenBy(z => z.Display, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warn("could not list time zones: " + ex.Message);
            // With no zone list available there is still one row, the local zone, so the picker
            // and the preview keep working.
            return [new ZoneOption(TimeZoneInfo.Local)];
        }
    }

    /// <summary>Screenshot use only: fixes the clock and the choices, and can open the sheet with a
    /// given search.</summary>
    public void ApplyDesign(
        DateTime now,
        string pattern,
        bool use24,
        DayOfWeek firstDay,
        bool openPicker = false,
        string? zoneQuery = null
    )
    {
        DesignNow = now;

        // DesignNow is set first so the option samples are built from the design moment.
        BuildOptions(pattern, use24, firstDay.ToString());

        if (openPicker)
        {
            IsZonePickerOpen = true;
            // Setting the query refilters the rows through OnZoneQueryChanged.
            ZoneQuery = zoneQuery ?? "";
        }

        UpdatePreview();
    }

    /// <summary>Storing a real zone when she chose one, and clearing it when she chose to follow.</summary>
    partial void OnChosenZoneChanged(ZoneOption? value)
    {
        // A null id clears the stored zone, which means "follow this Mac".
        var id = value == null ? null : DeviceFormats.StorableId(value.Zone);
        UpdateSettings(s => s.TimeZoneId = id);
        UpdatePreview();
    }

    /// <summary>Choosing a zone is committing to it at once - there is nothing else to approve - so
    /// picking a row closes the sheet. A row that is this Mac's own zone means following it.</summary>
    partial void OnSelectedZoneRowChanged(ZoneOption? value)
    {
        // Ignores the cleared highlight and the highlight that FilterZones sets, so only a real
        // pick commits.
        if (value == null || _filtering)
            return;

        // Picking this Mac's own zone is stored as null, which keeps ChosenZone and FollowsSystem
        // in agreement.
        ChosenZone = DeviceFormats.IsLocal(value.Zone) ? null : value;
        ZoneWarning = null!;
        IsZonePickerOpen = false;
    }

    /// <summary>Filtering on every keystroke - the list is two hundred entries, so there is no need
    /// to wait for her to stop typing.</summary>
    partial void OnZoneQueryChanged(string value) => FilterZones();

    partial void OnSelectedDateChanged(DateFormatOption value)
    {
        if (value == null)
            return;

        UpdateSettings(s => s.DateFormat = value.Pattern);
        UpdatePreview();
    }

    partial void OnSelectedClockChanged(ChoiceOption value)
    {
        if (value == null)
            return;

        // Read here so the lambda stores the value as it is now.
        var use24 = Use24Hour;
        UpdateSettings(s => s.Use24HourClock = use24);
        UpdatePreview();
    }

    partial void OnSelectedWeekChanged(ChoiceOption value)
    {
        if (value == null)
            return;

        // Read here so the lambda stores the day as it is now.
        var day = FirstDay.ToString();
        UpdateSettings(s => s.FirstDayOfWeek = day);
        UpdatePreview();
    }
}
