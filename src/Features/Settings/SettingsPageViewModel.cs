using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform;
using Autostart = ZalvoVo.Desktop.Core.Platform.Desktop.LaunchAtLogin;
using ZalvoVo.Desktop.Core.Settings;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Settings;

/// <summary>
/// The Settings page — every preference the desktop app has, in one place, grouped into
/// categories behind a rail (on a wide window) or a grid of cards (on a narrow one).
///
/// Every control writes through <see cref="Save"/> the moment its value changes, so there is
/// no "Save" button to hunt for.
/// </summary>
[NavFeature("settings", TitleKey = "settings.nav", Icon = "CogOutline",
    Section = NavSection.Account, Order = 90)]
public sealed partial class SettingsPageViewModel : PageViewModel
{
    // The category the user last had open.
    private static string _lastCategory = "appearance";

    // Text size steps offered in Display.
    private static readonly double[] TextScaleSteps = [0.9, 1.0, 1.15, 1.3, 1.5];

    // Auto-lock steps offered in Privacy.
    private static readonly int[] LockMinuteSteps = [1, 2, 5, 10, 15, 30, 60];

    // Date formats offered under Region.
    private static readonly string[] DateFormatPatterns =
        ["dd/MM/yyyy", "d MMM yyyy", "yyyy-MM-dd", "MM/dd/yyyy"];

    // The days a week may start on.
    private static readonly DayOfWeek[] FirstDayChoices =
        [DayOfWeek.Monday, DayOfWeek.Sunday, DayOfWeek.Saturday];

    // Used to read the settings file back, so a save can be checked against what actually went down.
    private static readonly JsonSerializerOptions VerifyOptions =
        new() { PropertyNameCaseInsensitive = true };

    // The region prefixes that make an IANA name user-facing enough to show on macOS/Linux.
    private static readonly string[] IanaRegions =
        ["Africa/", "America/", "Antarctica/", "Asia/", "Atlantic/", "Australia/",
         "Europe/", "Indian/", "Pacific/"];

    public ObservableCollection<SettingsCategory> Categories { get; } = [];

    /// <summary>
    /// MinValue makes the first verified save always show a toast.
    /// </summary>
    private DateTime _lastToastUtc = DateTime.MinValue;

    private long _cacheBytes;

    protected override string TitleKey => "settings.title";

    public override string Subtitle => Loc.T("settings.subtitle");

    // ------------------------------------------------- categories & navigation -

    /// <summary>Key of the open category. Also remembered for this run, so leaving and returning
    /// lands on the same category rather than the first one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedCategory))]
    private string _selectedKey = "appearance";

    /// <summary>True on a window wide enough for the categories rail; narrow widths flip to the card
    /// picker.</summary>
    [ObservableProperty]
    private bool _isWide = true;

    /// <summary>The open category's view-model, or null when none is open.</summary>
    public SettingsCategory? SelectedCategory =>
        Categories.FirstOrDefault(c => c.Key == SelectedKey);

    /// <summary>Steps to the next or previous category, wrapping round at either end.</summary>
    [RelayCommand] private void NextCategory() => MoveCategory(1);
    [RelayCommand] private void PreviousCategory() => MoveCategory(-1);

    private void MoveCategory(int delta)
    {
        // A key that names no category starts the move at the first.
        var at = Categories.IndexOf(SelectedCategory ?? Categories[0]);
        // Adding Count keeps the left side of % non-negative, because C# % takes the sign of the
        // dividend. With six categories, stepping back from index 0 gives (0 - 1 + 6) % 6 = 5, the
        // last one, and stepping on from 5 gives 12 % 6 = 0. Categories must not be empty.
        SelectedKey = Categories[(at + delta + Categories.Count) % Categories.Count].Key;
    }

    partial void OnSelectedKeyChanged(string value)
    {
        // _lastCategory is static, so it outlives this page instance for the rest of the run.
        foreach (var c in Categories) c.IsActive = c.Key == value;
        _lastCategory = value;
    }

    // ---------------------------------------------------------------- account -

    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _userEmail = "";
    [ObservableProperty] private string _userInitials = "?";
    [ObservableProperty] private string? _jobTitle;

    [ObservableProperty] private string _brandName = "";
    [ObservableProperty] private string _locationName = "";
    [ObservableProperty] private string _twoFactorLabel = "";
    [ObservableProperty] private string _whereHeading = "";

    public ObservableCollection<string> RoleLabels { get; } = [];

    // ------------------------------------------------------------ appearance -

    public bool ShowThemePicker => false;

    public ObservableCollection<SettingChoice> Themes { get; } = [];
    public ObservableCollection<SettingChoice> TextSizes { get; } = [];
    public ObservableCollection<SettingChoice> Densities { get; } = [];

    [ObservableProperty] private double _textScale = 1.0;
    [ObservableProperty] private bool _isCompact;
    [ObservableProperty] private bool _highContrast;
    [ObservableProperty] private bool _reducedMotion;

    /// <summary>
    /// This is true while code, not the user, sets properties. Commit and the startup handlers
    /// return at once.
    /// </summary>
    private bool _suspend;
    private bool _saveFailed;

    // Attach/Detach, so computed strings refresh when the language changes.
    private bool _attached;

    /// <summary>Subscribe to the language broadcast.</summary>
    public void Attach()
    {
        // Without the guard, a second Attach would subscribe twice, and the handler would run
        // twice per change until Detach was called twice.
        if (_attached) return;
        _attached = true;
        Loc.Instance.PropertyChanged += OnLanguageChanged;
    }

    /// <summary>Unsubscribe so the app does not leak the page. Safe to call repeatedly.</summary>
    public void Detach()
    {
        if (!_attached) return;
        _attached = false;
        Loc.Instance.PropertyChanged -= OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a language change matters here. Other Loc property changes are ignored.
        if (e.PropertyName != nameof(Loc.Language)) return;

        // Rebuild visible choice labels.
        foreach (var category in Categories) category.Refresh();
        // Every choice collection whose labels depend on the language must be listed here, or its
        // labels keep the previous language.
        foreach (var collection in new[] { Themes, TextSizes, Densities, Languages, TimeZones,
                                           DateFormats, FirstDays, LockOptions, Channels })
            foreach (var choice in collection) choice.Refresh();
        foreach (var topic in Topics) topic.Refresh();

        // Recompute derived labels and notices.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(UntranslatedNotice));
        OnPropertyChanged(nameof(ClockDescription));
        OnPropertyChanged(nameof(RegionPreview));
        OnPropertyChanged(nameof(NamesNote));
        OnPropertyChanged(nameof(CopyrightText));
        OnPropertyChanged(nameof(LicencesToggleText));
        OnPropertyChanged(nameof(RememberedEmailText));
        OnPropertyChanged(nameof(RememberedLayoutText));

        // Recompute display values.
        LoadAccount();
        LoadAbout();
        RefreshRemembered(Svc.Settings);
        PrivacyNotice = BuildPrivacyNotice(Svc.Settings);
        // This reuses the last measured size and does not count again.
        UpdateCacheText(_cacheBytes);
    }

    public string UntranslatedNotice
    {
        get
        {
            var l = SelectedLanguage;
            return l is { HasBadge: true }
                ? Loc.T("settings.region.untranslated", l.Label)
                : null!;
        }
    }

    /// <summary>True when the month-first US format is chosen, so the page can warn about it.</summary>
    public bool ShowUsDateWarning => SelectedDateFormat?.Value is "MM/dd/yyyy";

    public ObservableCollection<SettingChoice> Languages { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UntranslatedNotice))]
    private SettingChoice? _selectedLanguage;

    // --------------------------------------------------------------- region -

    /// <summary>Automatic first, then every zone the system offers.</summary>
    public ObservableCollection<SettingChoice> TimeZones { get; } = [];
    public ObservableCollection<SettingChoice> DateFormats { get; } = [];
    public ObservableCollection<SettingChoice> FirstDays { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RegionPreview))]
    private bool _use24HourClock = true;

    /// <summary>
    /// This returns the item so adding a choice can sit inside a ?? fallback.
    /// </summary>
    private static T AddTo<T>(ObservableCollection<T> list, T item)
    {
        list.Add(item);
        return item;
    }

    public string ClockDescription
    {
        get
        {
            // Today at 14:05, shown both ways.
            var sample = DateTime.Today.AddHours(14).AddMinutes(5);
            return Loc.T("settings.region.clock24.desc",
                sample.ToString("HH:mm", CultureInfo.CurrentCulture),
                // ToLower: the tt designator reads as "pm" rather than "PM".
                sample.ToString("h:mm tt", CultureInfo.CurrentCulture).ToLower(CultureInfo.CurrentCulture));
        }
    }

    [ObservableProperty] private string _privacyNotice = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RegionPreview))]
    private SettingChoice? _selectedTimeZone;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RegionPreview) , nameof(ShowUsDateWarning))]
    private SettingChoice? _selectedDateFormat;

    [ObservableProperty]
    private SettingChoice? _selectedFirstDay;

    // ------------------------------------------------------- notifications -

    public ObservableCollection<NotificationTopic> Topics { get; } = [];

    [ObservableProperty]
    private bool _desktopNotifications = true;

    [ObservableProperty]
    private bool _notificationSounds = true;

    // --------------------------------------------------------------- privacy -

    public ObservableCollection<SettingChoice> LockOptions { get; } = [];

    [ObservableProperty]
    private bool _autoLockEnabled = true;

    [ObservableProperty]
    private SettingChoice? _selectedLock;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRememberedEmail), nameof(RememberedEmailText))]
    private string? _rememberedEmail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NamesNote))]
    private bool _hideChildNames = true;

    [ObservableProperty]
    private bool _confirmBeforeDelete = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRememberedLayout), nameof(RememberedLayoutText))]
    private string? _rememberedLayout;

    public string NamesNote => Loc.T(HideChildNames
        ? "settings.notif.names_hidden" : "settings.notif.names_shown");

    public bool HasRememberedEmail => !string.IsNullOrEmpty(RememberedEmail);

    public string RememberedEmailText => HasRememberedEmail
        ? RememberedEmail!
        : Loc.T("settings.privacy.nothing");

    public bool HasRememberedLayout => !string.IsNullOrEmpty(RememberedLayout);

    public string RememberedLayoutText => HasRememberedLayout
        ? RememberedLayout!
        : Loc.T("settings.privacy.nothing");

    // ----------------------------------------------------------- files/cache -

    [ObservableProperty] private string? _folderError;
    [ObservableProperty] private string? _syncWarning;
    [ObservableProperty] private string _downloadsFolder = "";
    [ObservableProperty] private bool _isDefaultDownloads = true;
    [ObservableProperty] private string _cacheSizeText = "";
    [ObservableProperty] private bool _canClearCache;

    // ---------------------------------------------------------------- updates -

    public ObservableCollection<SettingChoice> Channels { get; } = [];

    // ---------------------------------------------------------------- about -

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChooseMinimised))]
    private bool _launchAtLogin;

    [ObservableProperty] private bool _minimiseToTray;
    [ObservableProperty] private string? _startupError;

    /// <summary>
    /// Design mode shows the startup controls even where autostart is not supported.
    /// </summary>
    public bool CanUseAutostart => DesignMode || Autostart.IsSupported;

    public bool CanChooseMinimised => LaunchAtLogin && CanUseAutostart;

    [ObservableProperty] private bool _autoCheckUpdates = true;
    [ObservableProperty] private string? _updateStatus;
    [ObservableProperty] private bool _isCheckingUpdates;

    [ObservableProperty] private string _versionText = "";
    [ObservableProperty] private string _runtimeText = "";
    [ObservableProperty] private string _osText = "";
    [ObservableProperty] private string _configFolder = "";
    [ObservableProperty] private string _logFolder = "";
    [ObservableProperty] private string _setupText = "";
    [ObservableProperty] private bool _showLicences;

    public string CopyrightText => Loc.T("settings.about.copyright");

    public bool CanRunSetupAgain => DesignMode || SettingsHooks.RunSetupAgain is not null;

    /// <summary>Open sources this build ships, shown on request. Names only; nothing here is fetched.</summary>
    public IReadOnlyList<LicenceItem> Licences { get; } = new LicenceItem[]
    {
        new("Avalonia", "MIT", "https://github.com/AvaloniaUI/Avalonia"),
        new(".NET", "MIT", "https://github.com/dotnet/runtime"),
        new("CommunityToolkit.Mvvm", "MIT", "https://github.com/CommunityToolkit/dotnet"),
        new("Material.Icons.Avalonia", "MIT", "https://github.com/SKProCH/Material.Icons.Avalonia"),
        new("QRCoder", "MIT", "https://github.com/codebude/QRCoder"),
        new("SkiaSharp", "MIT", "https://github.com/mono/SkiaSharp"),
        new("HarfBuzzSharp", "MIT", "https://github.com/mono/SkiaSharp"),
        new("League Spartan", "SIL OFL 1.1", "https://github.com/theleagueof/league-spartan"),
        new("Quicksand", "SIL OFL 1.1", "https://github.com/andrew-paglinawan/QuicksandFamily"),
        new("Inter", "SIL OFL 1.1", "https://github.com/rsms/inter"),
    };

    public SettingsPageViewModel()
    {
        foreach (var (key, icon) in new (string, MaterialIconKind)[]
        {
            ("appearance", MaterialIconKind.PaletteOutline),
            ("region", MaterialIconKind.Translate), ("notifications", MaterialIconKind.BellOutline),
            ("privacy", MaterialIconKind.ShieldLockOutline), ("files", MaterialIconKind.FolderOutline),
            ("about", MaterialIconKind.InformationOutline),
        })
            Categories.Add(new SettingsCategory(key, icon, k => SelectedKey = k));

        BuildChoices();
        // Setting SelectedKey to the value it already holds raises no change, so
        // OnSelectedKeyChanged does not run when the remembered key is "appearance". The next line
        // marks the active category itself for that case.
        SelectedKey = Categories.Any(c => c.Key == _lastCategory) ? _lastCategory : "appearance";
        foreach (var c in Categories) c.IsActive = c.Key == SelectedKey;
    }

    /// <summary>
    /// Controls are filled under _suspend first. A save that failed earlier on this instance is
    /// retried, so its error clears once a write verifies. Cache measuring comes last because it
    /// awaits a background count.
    /// </summary>
    protected override async Task LoadAsync()
    {
        ReadSettings(Svc.Settings);
        LoadAccount();
        LoadAbout();

        if (_saveFailed) Save();   // Surface an error left by an earlier save.

        await MeasureCacheAsync();
    }

    public override void ApplyDesignData()
    {
        bool light = Application.Current?.ActualThemeVariant == ThemeVariant.Light;
        var when = new DateTimeOffset(2026, 9, 12, 9, 40, 0, TimeSpan.FromHours(1));
        var settings = new AppSettings
        {
            Theme = light ? "Light" : "Dark",
            TextScale = 1.0,
            Language = "en-GB",
            DateFormat = "dd/MM/yyyy",
            Use24HourClock = true,
            FirstDayOfWeek = "Monday",
            DesktopNotifications = true,
            NotificationSounds = false,
            NotificationTopics = new Dictionary<string, bool> { ["general"] = false },
            AutoLockEnabled = true,
            AutoLockMinutes = 10,
            HideChildNamesInNotifications = true,
            ConfirmBeforeDelete = true,
            LastSignedInEmail = Svc.Auth?.Profile?.Email ?? "alex.morgan@family.example",
            LastPage = "home",
            WindowWidth = 1320,
            WindowHeight = 840,
            SetupCompleted = true,
            SetupVersion = 1,
            SetupCompletedAt = when,
            PrivacyAcknowledged = true,
            PrivacyAcknowledgedAt = when,
            LaunchAtLogin = true,
            MinimiseToTray = false,
            UpdateChannel = "stable",
            AutoCheckUpdates = true,
        };

        ReadSettings(settings);
        LoadAccount();
        LoadAbout();
        if (Svc.Auth?.IsStaffish == true) TwoFactorLabel = Loc.T("settings.account.twofactor.totp");

        // _suspend keeps the sample values below from reaching Commit and the startup handlers.
        _suspend = true;
        try
        {
            SetDownloadsDisplay(@"C:\Users\alex.morgan\Downloads\ZalvoVo", isDefault: true);
            ConfigFolder = @"C:\Users\alex.morgan\AppData\Local\Eltador\Hub";
            LogFolder = @"C:\Users\alex.morgan\AppData\Local\Eltador\Hub\logs";
            OsText = "Microsoft Windows 10.0.22631 · X64";
            UpdateCacheText(2_516_582);

            // Variants chosen by environment, showing warnings and choices the sample settings
            // would not otherwise produce.
            var variant = Environment.GetEnvironmentVariable("ELTADOR_SETTINGS_VARIANT");
            if (variant == "warnings")
            {
                SetDownloadsDisplay(@"C:\Users\alex.morgan\OneDrive - Eltador\Exports", isDefault: false);
                StartupError = Loc.T("settings.startup.blocked");
                SelectedDateFormat = DateFormats.First(d => (string)d.Value == "MM/dd/yyyy");
                SelectedLanguage = Languages.First(l => (string)l.Value == "pl-PL");
                UpdateStatus = Loc.T("settings.about.update_placeholder");
                ErrorMessage = Loc.T("settings.error.save");
                ShowLicences = true;
            }

            // The same page under accessibility settings, applied rather than only described.
            if (variant is "scaled" or "contrast" or "compact")
            {
                var scaled = new AppSettings
                {
                    TextScale = variant == "scaled" ? 1.3 : 1.0,
                    HighContrast = variant == "contrast",
                    CompactDensity = variant == "compact",
                };
                // Appearance is applied directly because Commit does nothing in design mode.
                AppearanceApplier.Apply(scaled);
                SelectOnly(TextSizes, scaled.TextScale);
                TextScale = scaled.TextScale;
                HighContrast = scaled.HighContrast;
                SelectOnly(Densities, scaled.CompactDensity);
                IsCompact = scaled.CompactDensity;
            }
        }
        finally
        {
            _suspend = false;
        }

        // Opens a named category when one is requested.
        var section = Environment.GetEnvironmentVariable("ELTADOR_SETTINGS_SECTION");
        // A section that names no category is ignored.
        if (!string.IsNullOrEmpty(section) && Categories.Any(c => c.Key == section))
            SelectedKey = section;
    }

    // ------------------------------------------------------------- choices -

    private void BuildChoices()
    {
        Themes.Clear();
        foreach (var value in new[] { "System", "Light", "Dark" })
        {
            // The stored value keeps its capital letter, while the label key is lower case. "Dark"
            // is stored as "Dark" and labelled from "settings.appearance.theme.dark".
            var k = value.ToLowerInvariant();   // Capture for the label delegates.
            AddPick(Themes, new SettingChoice(value, () => Loc.T("settings.appearance.theme." + k),
                () => Loc.T("settings.appearance.theme." + k + ".desc"), null, "theme"), OnThemePicked);
        }

        TextSizes.Clear();
        foreach (var scale in TextScaleSteps) AddTextSize(scale);

        Densities.Clear();
        // false is comfortable and true is compact. ReadSettings selects by the stored bool.
        AddPick(Densities, new SettingChoice(false, () => Loc.T("settings.appearance.density.comfortable"), null, null, "density"),
            OnDensityPicked);
        AddPick(Densities, new SettingChoice(true, () => Loc.T("settings.appearance.density.compact"), null, null, "density"),
            OnDensityPicked);

        Languages.Clear();
        foreach (var (code, native, english) in Loc.Supported)
        {
            // These lists are added without AddPick. Their selection goes through the Selected*
            // properties and their change handlers, not through Picked. The same holds for time
            // zones, date formats, first days and lock options.
            Languages.Add(new SettingChoice(code, () => native,
                // The English gloss earns its place only where it adds something — for every other
                // language it would just repeat the label above it.
                () => string.Equals(native, english, StringComparison.Ordinal) ? null : english,
                () => Loc.Instance.HasTranslations(code) ? null : Loc.T("settings.region.untranslated_tag"),
                ""));
        }

        TimeZones.Clear();
        // Automatic must stay at index 0 with the value "". FindOrAddZone falls back to
        // TimeZones[0], and OnSelectedTimeZoneChanged stores "" as a null TimeZoneId.
        TimeZones.Add(new SettingChoice("", () => Loc.T("settings.region.timezone_auto"),
            () => ZoneShortName(TimeZoneInfo.Local), null, ""));

        // Every zone the OS offers, after Automatic.
        foreach (var zone in ZoneCatalog()) TimeZones.Add(zone);

        DateFormats.Clear();
        foreach (var pattern in DateFormatPatterns) DateFormats.Add(DateFormatChoice(pattern));

        FirstDays.Clear();
        foreach (var day in FirstDayChoices)
        {
            // The current culture's name for each day.
            // The stored value is the enum name, such as "Monday", whatever the culture. Only the
            // label is localised, and stored values are matched ignoring case.
            FirstDays.Add(new SettingChoice(day.ToString(),
                () => CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(day), null, null, ""));
        }

        LockOptions.Clear();
        foreach (var minutes in LockMinuteSteps) LockOptions.Add(LockChoice(minutes));

        Channels.Clear();
        AddPick(Channels, new SettingChoice("stable", () => Loc.T("settings.startup.channel.stable"), null, null, "channel"), OnChannelPicked);
        AddPick(Channels, new SettingChoice("beta", () => Loc.T("settings.startup.channel.beta"), null, null, "channel"), OnChannelPicked);
    }

    /// <summary>Hooks the pick to a handler and adds it — the two steps every picker choice takes.</summary>
    private static void AddPick(ObservableCollection<SettingChoice> list, SettingChoice choice,
        Action<SettingChoice> onPicked)
    {
        choice.Picked += onPicked;
        list.Add(choice);
    }

    /// <summary>Adds a text size, keeping the steps in ascending order. Also used for a stored
    /// size that matches no step, so it can still be shown as selected.</summary>
    private SettingChoice AddTextSize(double scale)
    {
        // The label rounds to whole percent, so 1.15 reads 115%.
        var choice = new SettingChoice(scale, () => Loc.T("settings.appearance.percent",
            (int)Math.Round(scale * 100)), null, null, "textsize");
        choice.Picked += OnTextSizePicked;

        // Steps stay in ascending order. A new scale goes before the first step not smaller than
        // it.
        var at = 0;
        while (at < TextSizes.Count && (double)TextSizes[at].Value < scale) at++;
        TextSizes.Insert(at, choice);
        return choice;
    }

    private static SettingChoice DateFormatChoice(string pattern) =>
        // Labelled with today's date in the pattern; the pattern itself is the detail.
        new(pattern, () => DateTime.Today.ToString(pattern, CultureInfo.CurrentCulture), () => pattern.ToUpperInvariant(), null, "");

    private static SettingChoice LockChoice(int minutes) =>
        new(minutes, () => minutes switch
        {
            1 => Loc.T("settings.privacy.minute"),
            60 => Loc.T("settings.privacy.hour"),
            _ => Loc.T("settings.privacy.minutes", minutes),
        }, null, null, "");

    /// <summary>Reflects a settings object into every control, without writing anything back.</summary>
    private void ReadSettings(AppSettings s)
    {
        _suspend = true;
        try
        {
            // Any stored theme other than Light or System, including null, is shown as Dark.
            SelectOnly(Themes, s.Theme is "Light" or "System" ? s.Theme : "Dark");

            // A zero or negative scale is treated as 1.0, then clamped to the applier's range, so
            // the page never shows a scale the applier would not use.
            var scale = Math.Clamp(s.TextScale <= 0 ? 1.0 : s.TextScale,
                AppearanceApplier.MinScale, AppearanceApplier.MaxScale);

            // A scale from an older install, or a hand edit, may be in no step; it is added
            // rather than shown as another one.
            var current = TextSizes.FirstOrDefault(c => Math.Abs((double)c.Value - scale) < 0.001)
                          ?? AddTextSize(scale);

            SelectOnly(TextSizes, current.Value);
            TextScale = scale;

            SelectOnly(Densities, s.CompactDensity);
            IsCompact = s.CompactDensity;

            HighContrast = s.HighContrast;
            ReducedMotion = s.ReducedMotion;

            // A language picked by a fallback is only shown. _suspend stops its change handler
            // from committing, so the file keeps the stored value until the user picks one. For
            // example, "en-US" with no exact entry selects the first listed "en-" language. An
            // empty list leaves this null, and null selections write nothing.
            SelectedLanguage = Languages.FirstOrDefault(l =>
                    string.Equals((string)l.Value, s.Language, StringComparison.OrdinalIgnoreCase))
                // A regional variant nobody listed: fall back to the family language rather
                // than leaving the selection empty.
                ?? Languages.FirstOrDefault(l =>
                    ((string)l.Value).Split('-')[0].Equals(s.Language.Split('-')[0], StringComparison.OrdinalIgnoreCase))
                ?? Languages.FirstOrDefault();

            SelectedTimeZone = FindOrAddZone(s.TimeZoneId);

            // A pattern from the file that is not offered is added as its own choice, so it stays
            // shown and selected.
            SelectedDateFormat = DateFormats.FirstOrDefault(d => (string)d.Value == s.DateFormat)
                ?? AddTo(DateFormats, DateFormatChoice(s.DateFormat));

            Use24HourClock = s.Use24HourClock;

            // An unknown first day falls back to Monday, the first choice.
            SelectedFirstDay = FirstDays.FirstOrDefault(d =>
                string.Equals((string)d.Value, s.FirstDayOfWeek, StringComparison.OrdinalIgnoreCase))
                ?? FirstDays.First();

            DesktopNotifications = s.DesktopNotifications;
            NotificationSounds = s.NotificationSounds;

            Topics.Clear();
            var topics = new List<string> { "support", "consent" };
            // The attendance topic is offered only to staff-like accounts. The list is rebuilt on
            // every read, so the page follows the signed-in account.
            if (Svc.Auth?.IsStaffish == true) topics.Add("attendance");
            topics.Add("general");
            foreach (var topic in topics)
            {
                // A topic missing from the stored map counts as on. Only topics the user has
                // toggled are ever written to the map, through OnTopicChanged.
                var on = !s.NotificationTopics.TryGetValue(topic, out var stored) || stored;
                Topics.Add(new NotificationTopic(topic, on, OnTopicChanged));
            }

            AutoLockEnabled = s.AutoLockEnabled;
            // A minute count that is no step is inserted in ascending order. For example, 45 goes
            // between 30 and 60.
            SelectedLock = LockOptions.FirstOrDefault(o => (int)o.Value == s.AutoLockMinutes)
                ?? InsertLock(Math.Max(1, s.AutoLockMinutes));

            HideChildNames = s.HideChildNamesInNotifications;
            ConfirmBeforeDelete = s.ConfirmBeforeDelete;
            RefreshRemembered(s);
            PrivacyNotice = BuildPrivacyNotice(s);

            // A null DownloadsFolder means the default. The default is always stored as null,
            // never as its path, so the display follows AppPaths.DefaultDownloadsDir.
            var folder = s.DownloadsFolder ?? AppPaths.DefaultDownloadsDir;
            SetDownloadsDisplay(folder, isDefault: s.DownloadsFolder is null);

            LaunchAtLogin = s.LaunchAtLogin;
            MinimiseToTray = s.MinimiseToTray;

            AutoCheckUpdates = s.AutoCheckUpdates;
            // Any channel other than "beta" is shown as stable.
            SelectOnly(Channels, s.UpdateChannel == "beta" ? "beta" : "stable");

            // There are three cases. Completed with a timestamp shows the date, and the version
            // when it is above 0. Completed without a timestamp shows nothing. Not completed shows
            // the not-set-up text.
            SetupText = s.SetupCompleted && s.SetupCompletedAt is { } completedAt
                ? Loc.T(s.SetupVersion > 0 ? "settings.about.setup_done_version" : "settings.about.setup_done",
                    FormatDate(completedAt), s.SetupVersion)
                : s.SetupCompleted ? "" : Loc.T("settings.about.setup_not");
        }
        finally
        {
            _suspend = false;
        }
    }

    /// <summary>Inserts a lock choice in ascending order and returns it.</summary>
    private SettingChoice InsertLock(int minutes)
    {
        var choice = LockChoice(minutes);
        var at = 0;
        while (at < LockOptions.Count && (int)LockOptions[at].Value < minutes) at++;
        LockOptions.Insert(at, choice);
        return choice;
    }

    /// <summary>
    /// object.Equals compares boxed values, so the type must match the choice values exactly. A
    /// double scale matches a double step, but an int never matches a double.
    /// </summary>
    private static void SelectOnly(IEnumerable<SettingChoice> list, object? value)
    {
        foreach (var choice in list) choice.IsSelected = Equals(choice.Value, value);
    }

    /// <summary>Clears every choice but the one given.</summary>
    private static void DeselectOthers(IEnumerable<SettingChoice> list, SettingChoice keep)
    {
        // This compares by reference, so only the given instance keeps its selection, even if
        // another choice has an equal value.
        foreach (var choice in list) if (!ReferenceEquals(choice, keep)) choice.IsSelected = false;
    }

    private void RefreshRemembered(AppSettings s)
    {
        RememberedEmail = s.LastSignedInEmail;

        string? page = null;
        if (!string.IsNullOrEmpty(s.LastPage))
        {
            var feature = FeatureCatalog.Find(s.LastPage);
            // A page key the catalog does not know is shown raw rather than hidden.
            page = feature is not null ? Loc.T(feature.Meta.TitleKey) : s.LastPage;
        }

        // Size appears only when both width and height are stored, truncated. 1320.7 × 840 reads
        // 1320 × 840.
        string? size = (s.WindowWidth, s.WindowHeight) is (double w, double h)
            ? Loc.T("settings.privacy.layout.size", (int)w, (int)h)
            : null;

        RememberedLayout = (page, size) switch
        {
            (null, null) => null,
            (not null, null) => Loc.T("settings.privacy.layout.page", page),
            (null, _) => size,
            (_, _) => Loc.T("settings.privacy.layout.page", page) + " · " + size
        };
    }

    /// <summary>
    /// The notice reads "none" when there is no acknowledgement or no timestamp for it.
    /// </summary>
    private static string BuildPrivacyNotice(AppSettings s) =>
        !s.PrivacyAcknowledged || s.PrivacyAcknowledgedAt is not { } when
            ? Loc.T("settings.privacy.ack_none")
            : Loc.T("settings.privacy.ack", FormatDate(when));

    private static string FormatDate(DateTimeOffset when)
    {
        var local = when.ToLocalTime();
        // This uses the saved DateFormat, not the current selection. The two agree once a pick is
        // committed. Dates are converted to local time first.
        return local.ToString(Svc.Settings?.DateFormat ?? "dd/MM/yyyy",
            CultureInfo.CurrentCulture);
    }

    private void LoadAccount()
    {
        var auth = Svc.Auth;
        var profile = auth?.Profile;

        UserName = profile?.DisplayName ?? "";
        UserEmail = profile?.Email ?? "";
        UserInitials = profile?.Initials ?? "?";
        // A blank or whitespace-only job title counts as none.
        JobTitle = string.IsNullOrWhiteSpace(profile?.JobTitle) ? null : profile!.JobTitle;

        var brand = auth?.Brand?.Name;
        BrandName = !string.IsNullOrEmpty(brand) ? brand : Loc.T("settings.account.not_set");

        var location = auth?.Location?.DisplayName;
        LocationName = !string.IsNullOrEmpty(location) ? location : Loc.T("settings.account.not_set");

        WhereHeading = Loc.T(auth?.IsStaffish == true
            ? "settings.account.section.where" : "settings.account.section.setting");

        RoleLabels.Clear();
        foreach (var role in auth?.Roles ?? Array.Empty<string>())
            RoleLabels.Add(Loc.T("role." + role));

        // TOTP enrolment wins over the parent method. Any method other than totp, sms or email is
        // labelled none.
        var method = auth?.TotpEnrolled == true ? "totp" : profile?.Parent2faMethod ?? "none";
        TwoFactorLabel = Loc.T("settings.account.twofactor." +
            (method is "totp" or "sms" or "email" ? method : "none"));
    }

    private void LoadAbout()
    {
        var assembly = typeof(SettingsPageViewModel).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3) ?? "";

        // "1.2.3+abcdef…": the version, then a short build hash when there is one.
        var plus = informational.IndexOf('+');
        var version = plus > 0 ? informational[..plus] : informational;
        var build = plus > 0 ? informational[(plus + 1)..] : null;
        if (build is { Length: > 7 }) build = build[..7];

        VersionText = build is null
            ? Loc.T("settings.about.version", version)
            : Loc.T("settings.about.version_build", version, build);
        RuntimeText = RuntimeInformation.FrameworkDescription;
        OsText = $"{RuntimeInformation.OSDescription} · {RuntimeInformation.OSArchitecture}";
        ConfigFolder = AppPaths.ConfigDir;
        LogFolder = AppPaths.LogDir;
        // CanRunSetupAgain reads a static hook that may be set after this page was built, so it is
        // re-announced on every load.
        OnPropertyChanged(nameof(CanRunSetupAgain));
    }

    private void OnThemePicked(SettingChoice c)
    {
        DeselectOthers(Themes, c);
        Commit(s => s.Theme = (string)c.Value, Effect.Theme);
    }

    private void OnTextSizePicked(SettingChoice c)
    {
        DeselectOthers(TextSizes, c);
        TextScale = (double)c.Value;
        Commit(s => s.TextScale = (double)c.Value, Effect.Appearance);
    }

    private void OnDensityPicked(SettingChoice c)
    {
        DeselectOthers(Densities, c);
        IsCompact = (bool)c.Value;
        Commit(s => s.CompactDensity = (bool)c.Value, Effect.Appearance);
    }

    #region Checks

    /// <summary>True when the settings file on disk holds exactly what is in memory.</summary>
    private static bool SavedCorrectly()
    {
        try
        {
            // The file and memory are compared as JSON re-serialised with the same options, so
            // whitespace, property order and name casing in the file do not count. Any differing
            // field, a missing file or a parse error counts as a failed save.
            if (!File.Exists(AppPaths.SettingsFile)) return false;

            var onDisk = JsonSerializer.Deserialize<AppSettings>(
                File.ReadAllText(AppPaths.SettingsFile), VerifyOptions);

            return onDisk is not null
                && JsonSerializer.Serialize(onDisk, VerifyOptions)
                   == JsonSerializer.Serialize(Svc.Settings, VerifyOptions);
        }
        catch
        {
            return false;
        }
    }

    #endregion

    // ------------------------------------------------------------------ persistence -

    /// <summary>Applies a change the moment a control reports it, then saves. No save button.</summary>
    private void Commit(Action<AppSettings> change, Effect effect = Effect.None)
    {
        // ReadSettings, ApplyDesignData and the launch-at-login revert set _suspend while they
        // fill the controls, so reflecting settings into the page never writes them back. The
        // change is made on the shared Svc.Settings object itself.
        if (_suspend || DesignMode) return;

        change(Svc.Settings);

        // Apply before saving: the user sees the effect of their choice even if the write fails.
        switch (effect)
        {
            case Effect.Theme:
                Svc.ApplyTheme();
                break;
            case Effect.Appearance:
                AppearanceApplier.Apply(Svc.Settings);
                break;
            case Effect.Language:
                // Raises the language change that OnLanguageChanged listens for.
                Loc.Instance.SetLanguage(Svc.Settings.Language);
                break;
        }

        Save();
    }

    /// <summary>Writes to disk and reads it back, showing a toast only when the write was verified.</summary>
    private void Save()
    {
        Svc.Settings.Save();

        // End to end: the settings file contains what the page shows.
        _saveFailed = !SavedCorrectly();

        if (_saveFailed)
        {
            ErrorMessage = Loc.T("settings.error.save");
            return;
        }

        ErrorMessage = null;

        // Throttled, so dragging a slider does not queue toasts.
        var now = DateTime.UtcNow;
        // _lastToastUtc moves only when a toast is shown, so the 2.5 s window counts from the last
        // toast. Saves at 0 s, 1 s and 3 s show toasts at 0 s and 3 s. The error message is still
        // updated on every save.
        if (now - _lastToastUtc < TimeSpan.FromSeconds(2.5)) return;
        _lastToastUtc = now;

        Svc.Toast?.Show(Loc.T("settings.saved"), ToastKind.Success);
    }

    /// <summary>What has to be applied to the running app rather than just written to disk:
    /// the light/dark theme, the text size, contrast and density, and the language.</summary>
    private enum Effect { None, Theme, Appearance, Language }

    // --------------------------------------------------------------- appearance -

    partial void OnHighContrastChanged(bool value) =>
        Commit(s => s.HighContrast = value, Effect.Appearance);

    partial void OnReducedMotionChanged(bool value) =>
        Commit(s => s.ReducedMotion = value, Effect.Appearance);

    // ----------------------------------------------------------------- region -

    partial void OnSelectedLanguageChanged(SettingChoice? value)
    {
        if (value is null) return;
        Commit(s => s.Language = (string)value.Value, Effect.Language);
    }

    /// <summary>The current date and time, in the chosen zone, date format and clock.</summary>
    public string RegionPreview
    {
        get
        {
            // A chosen zone converts the time. Automatic, stored as "", and an id the system no
            // longer knows keep the machine's clock.
            var when = DateTimeOffset.Now;

            // A chosen zone converts the clock; Automatic keeps the machine's own.
            var zone = SelectedTimeZone?.Value as string;
            if (!string.IsNullOrEmpty(zone))
            {
                var tz = TryFindZone(zone);
                if (tz is not null) when = TimeZoneInfo.ConvertTime(when, tz);
            }

            var culture = CultureInfo.CurrentCulture;
            var pattern = SelectedDateFormat?.Value as string ?? "dd/MM/yyyy";

            var date = when.ToString("dddd", culture) + " " + when.ToString(pattern, culture);
            var time = when.ToString(Use24HourClock ? "HH:mm" : "h:mm tt", culture);

            // The 12-hour time is lowered in the current culture, so "2:05 PM" reads "2:05 pm".
            // 24-hour time is left as it is.
            return Loc.T("settings.region.preview", date, Use24HourClock ? time : time.ToLower(culture));
        }
    }

    /// <summary>Finds a zone by id, or null when the system does not know it.</summary>
    private static TimeZoneInfo? TryFindZone(string id)
    {
        // FindSystemTimeZoneById throws on an unknown or corrupt zone. Either case is reported as
        // null.
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch { return null; }
    }

    /// <summary>macOS and Linux store IANA ids, which <see cref="TimeZoneInfo.FindSystemTimeZoneById"/>
    /// accepts unchanged; Windows ids are translated once at this boundary and kept in that form
    /// from then on — it is what the setting stores.</summary>
    private static string ToIana(string id) =>
        TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana) ? iana : id;

    /// <summary>
    /// The minus is U+2212, and Duration() drops the sign, so -5 h reads "UTC−05:00" and +5:30
    /// reads "UTC+05:30".
    /// </summary>
    private static string OffsetText(TimeSpan offset) =>
        $"UTC{(offset < TimeSpan.Zero ? "−" : "+")}{offset.Duration():hh\\:mm}";

    /// <summary>On Windows the OS's own display name is kept verbatim.</summary>
    private static string ZoneLabel(TimeZoneInfo tz) =>
        OperatingSystem.IsWindows() ? tz.DisplayName : "(" + OffsetText(tz.BaseUtcOffset) + ") " + ZoneCity(tz.Id);

    /// <summary>
    /// Only the last segment is kept. "America/Argentina/Buenos_Aires" gives "Buenos Aires".
    /// </summary>
    private static string ZoneCity(string id) =>
        id.Contains('/') ? id[(id.LastIndexOf('/') + 1)..].Replace('_', ' ') : id;

    private static string ZoneShortName(TimeZoneInfo tz)
    {
        var iana = ToIana(tz.Id);
        return iana.Contains('/') ? ZoneCity(iana) : tz.StandardName;
    }

    /// <summary>
    /// Deduplicated on the IANA id, since one zone can carry several aliases. On macOS and Linux
    /// the catalog is trimmed to the regions an IANA id actually leads with.
    /// </summary>
    private static IEnumerable<SettingChoice> ZoneCatalog()
    {
        // Duplicates are detected after conversion to IANA form and compared ignoring case, so the
        // first alias seen wins. Away from Windows, ids without one of the IanaRegions prefixes
        // are dropped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var zones = new List<(string Id, TimeZoneInfo Zone)>();
        foreach (var zone in TimeZoneInfo.GetSystemTimeZones())
        {
            var id = ToIana(zone.Id);
            if (!OperatingSystem.IsWindows() && !IanaRegions.Any(r => id.StartsWith(r, StringComparison.Ordinal))) continue;
            if (seen.Add(id)) zones.Add((id, zone));
        }

        // The order uses the standard offset, so daylight saving does not move a zone. Zones with
        // equal offsets are sorted by their label in the current culture.
        return zones
            .OrderBy(z => z.Zone.BaseUtcOffset)
            .ThenBy(z => ZoneLabel(z.Zone), StringComparer.CurrentCulture)
            .Select(z =>
            {
                // The region appears as a detail only off Windows. For example, "Europe/Paris"
                // gives "Europe".
                var (tz, region) = (z.Zone, z.Id.Contains('/') && !OperatingSystem.IsWindows()
                    ? z.Id[..z.Id.IndexOf('/')] : null);
                return new SettingChoice(z.Id, () => ZoneLabel(tz), () => region, null, "");
            });
    }

    private SettingChoice FindOrAddZone(string? stored)
    {
        // A blank stored id selects Automatic. A stored Windows id is converted before the lookup,
        // so it matches catalog values held in IANA form.
        if (string.IsNullOrWhiteSpace(stored)) return TimeZones[0];

        var id = ToIana(stored);
        if (TimeZones.FirstOrDefault(z => string.Equals((string)z.Value, id, StringComparison.OrdinalIgnoreCase)) is { } known)
            return known;

        // A zone the system knows but the catalog left out is appended at the end, outside the
        // offset order, so it can still be shown as selected.
        var tz = TryFindZone(id);
        if (tz is null) return TimeZones[0];   // No longer there: Automatic rather than a stale zone.

        var choice = new SettingChoice(id, () => ZoneLabel(tz), null, null, "");
        TimeZones.Add(choice);
        return choice;
    }

    partial void OnSelectedTimeZoneChanged(SettingChoice? value)
    {
        if (value is null) return;
        Commit(s => s.TimeZoneId = value.Value as string is { Length: > 0 } id ? id : null);
    }

    partial void OnSelectedDateFormatChanged(SettingChoice? value)
    {
        if (value is null) return;
        Commit(s => s.DateFormat = (string)value.Value);
    }

    partial void OnUse24HourClockChanged(bool value) =>
        Commit(s => s.Use24HourClock = value);

    partial void OnSelectedFirstDayChanged(SettingChoice? value)
    {
        if (value is null) return;
        Commit(s => s.FirstDayOfWeek = (string)value.Value);
    }

    // -------------------------------------------------------------- notifications -

    partial void OnDesktopNotificationsChanged(bool value) =>
        Commit(s => s.DesktopNotifications = value);

    partial void OnNotificationSoundsChanged(bool value) =>
        Commit(s => s.NotificationSounds = value);

    /// <summary>
    /// This writes the topic's key into the map, adding it if missing.
    /// </summary>
    private void OnTopicChanged(string key, bool on) =>
        Commit(s => s.NotificationTopics[key] = on);

    // ---------------------------------------------------------------- privacy -

    partial void OnAutoLockEnabledChanged(bool value) =>
        Commit(s => s.AutoLockEnabled = value);

    partial void OnSelectedLockChanged(SettingChoice? value)
    {
        if (value is null) return;
        Commit(s => s.AutoLockMinutes = (int)value.Value);
    }

    partial void OnHideChildNamesChanged(bool value) =>
        Commit(s => s.HideChildNamesInNotifications = value);

    partial void OnConfirmBeforeDeleteChanged(bool value) =>
        Commit(s => s.ConfirmBeforeDelete = value);

    [RelayCommand]
    private void GoToPrivacy() => SelectedKey = "privacy";

    /// <summary>Clears the remembered sign-in address.</summary>
    [RelayCommand]
    private void ForgetEmail()
    {
        // The display is cleared here because Commit changes only the settings object.
        RememberedEmail = null;
        Commit(s => s.LastSignedInEmail = null);
    }

    /// <summary>Forgets the window size and the last open page, so the next start opens the way it
    /// did on day one.</summary>
    [RelayCommand]
    private void ResetLayout()
    {
        RememberedLayout = null;
        Commit(s =>
        {
            s.LastPage = null;
            s.WindowWidth = null;
            s.WindowHeight = null;
        });
    }

    // ------------------------------------------------------------------ startup -

    partial void OnLaunchAtLoginChanged(bool value)
    {
        if (_suspend || DesignMode) return;

        // The OS login entry is changed before anything is saved. The setting is committed only
        // when Autostart reports Ok, so the file never claims a login entry that was refused.
        var outcome = Autostart.Apply(value, MinimiseToTray);
        if (outcome == Autostart.Outcome.Ok)
        {
            StartupError = null;
            Commit(s => s.LaunchAtLogin = value);
            return;
        }

        StartupError = Loc.T(outcome == Autostart.Outcome.Unsupported
            ? "settings.startup.unsupported" : "settings.startup.blocked");

        // Snap the switch back, but only once the current binding update has finished, so the
        // revert is not overwritten by it.
        if (!value) return;
        Dispatcher.UIThread.Post(() =>
        {
            // _suspend stops this revert from re-entering OnLaunchAtLoginChanged and calling
            // Autostart.Apply again. The Commit after it runs with _suspend cleared, so false is
            // saved.
            _suspend = true;
            try { LaunchAtLogin = false; }
            finally { _suspend = false; }

            Commit(s => s.LaunchAtLogin = false);
        });
    }

    partial void OnMinimiseToTrayChanged(bool value)
    {
        if (_suspend || DesignMode) return;

        // If the login entry is already registered, the "no window" flag has to go
        // with it the moment the setting changes — otherwise the two drift apart.
        if (LaunchAtLogin && Autostart.Apply(true, value) != Autostart.Outcome.Ok)
            StartupError = Loc.T("settings.startup.blocked");

        Commit(s => s.MinimiseToTray = value);
    }

    // -------------------------------------------------------- files and cache -

    private void SetDownloadsDisplay(string path, bool isDefault)
    {
        DownloadsFolder = path;
        IsDefaultDownloads = isDefault;

        var provider = Setup.Steps.Personalise.FolderTools.SyncProvider(path);
        SyncWarning = provider is not null ? Loc.T("settings.files.sync_warning", provider) : null;
    }

    private static TopLevel? MainWindow =>
        (Application.Current?.ApplicationLifetime as
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
        ?.MainWindow;

    [RelayCommand]
    private async Task ChangeFolder()
    {
        // A storage provider exists only under the classic desktop lifetime with a main window, so
        // otherwise nothing happens.
        if (DesignMode || MainWindow is not { } top) return;

        // Downloads' own folder, created if it has never been there, so the picker opens where reports
        // already go rather than in the OS's guess.
        IStorageFolder? start = null;
        try
        {
            // CreateDirectory also returns an existing folder. On failure, only the exception type
            // is logged and the picker opens at its own default.
            var current = Directory.CreateDirectory(DownloadsFolder).FullName;
            start = await top.StorageProvider.TryGetFolderFromPathAsync(current);
        }
        catch (Exception ex)
        {
            Log.Warn("downloads folder start location unavailable: " + ex.GetType().Name);
        }

        var picked = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Loc.T("settings.files.pick_title"),
            AllowMultiple = false,
            SuggestedStartLocation = start,
        });

        var path = picked.FirstOrDefault()?.TryGetLocalPath();
        // A pick with no local path is treated like a cancel.
        if (string.IsNullOrWhiteSpace(path)) return;   // Cancelled.

        if (!Setup.Steps.Personalise.FolderTools.CanWrite(path))
        {
            FolderError = Loc.T("settings.files.not_writable");
            return;
        }

        FolderError = null;

        // Both paths are made full and lose one trailing separator before comparing, ignoring case
        // on Windows, so "C:\X\Downloads\" equals "c:\x\downloads". Choosing the default folder
        // stores null.
        var isDefault = string.Equals(
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(AppPaths.DefaultDownloadsDir).TrimEnd(Path.DirectorySeparatorChar),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

        SetDownloadsDisplay(path, isDefault);
        Commit(s => s.DownloadsFolder = isDefault ? null : path);
    }

    [RelayCommand]
    private void UseDefaultFolder()
    {
        FolderError = null;
        SetDownloadsDisplay(AppPaths.DefaultDownloadsDir, isDefault: true);
        Commit(s => s.DownloadsFolder = null);
    }

    [RelayCommand]
    private void OpenDownloads()
    {
        if (DesignMode) return;

        // Created here, where a failure can be logged.
        try { Directory.CreateDirectory(DownloadsFolder); }
        catch (Exception ex) { Log.Warn("could not create downloads folder: " + ex.GetType().Name); }

        Browser.Reveal(DownloadsFolder);
    }

    /// <summary>The current user's cache folder, counted and clearable from here.</summary>
    private static string CurrentUserCacheDir =>
        Path.Combine(AppPaths.CacheDir, Svc.Auth?.UserId ?? "anon");

    private async Task MeasureCacheAsync()
    {
        CacheSizeText = Loc.T("settings.files.cache_measuring");
        CanClearCache = false;

        var dir = CurrentUserCacheDir;
        // The folder is counted on the thread pool, off the UI thread. CanClearCache stays false
        // until the count lands.
        var bytes = await Task.Run(() => FolderChecks.SizeOf(dir));
        UpdateCacheText(bytes);
    }

    private void UpdateCacheText(long bytes)
    {
        _cacheBytes = bytes;
        CacheSizeText = bytes > 0
            ? Loc.T("settings.files.cache_size", FolderChecks.FormatBytes(bytes))
            : Loc.T("settings.files.cache_empty");
        // Zero bytes means there is nothing to clear. The byte count is kept in _cacheBytes so a
        // language change can relabel it without counting again.
        CanClearCache = bytes > 0;
    }

    [RelayCommand]
    private async Task ClearCache()
    {
        if (DesignMode) return;

        var confirmed = await Svc.Dialogs.ConfirmAsync(
            Loc.T("settings.files.clear.title"),
            Loc.T("settings.files.clear.body"),
            Loc.T("settings.files.clear.confirm"),
            Loc.T("common.cancel"),
            true);

        if (!confirmed) return;

        // The cache is re-measured rather than assumed empty, because the shown code does not
        // prove it was fully cleared.
        Svc.Cache.ClearForCurrentUser();
        await MeasureCacheAsync();
        Svc.Toast?.Show(Loc.T("settings.files.cleared"), ToastKind.Success);
    }

    // --------------------------------------------------------------- updates -

    partial void OnAutoCheckUpdatesChanged(bool value) =>
        Commit(s => s.AutoCheckUpdates = value);

    private void OnChannelPicked(SettingChoice choice)
    {
        DeselectOthers(Channels, choice);
        Commit(s => s.UpdateChannel = (string)choice.Value);
    }

    [RelayCommand]
    private async Task CheckUpdates()
    {
        // The static hook is read once into a local, so a change to it during the check does not
        // affect this run.
        var hook = SettingsHooks.CheckForUpdates;
        if (hook is null || DesignMode)
        {
            UpdateStatus = Loc.T("settings.about.update_placeholder");
            return;
        }

        IsCheckingUpdates = true;
        UpdateStatus = Loc.T("settings.about.checking");

        try
        {
            // The hook's text is shown as it is.
            UpdateStatus = await hook();
        }
        catch (Exception ex)
        {
            Log.Error("update check failed", ex);
            UpdateStatus = Loc.T("common.load_failed");   // Generic; the log has the detail.
        }
        finally
        {
            IsCheckingUpdates = false;
        }
    }

    [RelayCommand]
    private async Task RunSetupAgain()
    {
        if (DesignMode) return;

        var hook = SettingsHooks.RunSetupAgain;
        if (hook is null)
        {
            Svc.Toast?.Show(Loc.T("settings.about.rerun_unavailable"), ToastKind.Info);
            return;
        }

        // The language is captured before the wizard runs. SetLanguage, and with it
        // OnLanguageChanged, then fires only when the wizard changed the language.
        var language = Svc.Settings.Language;

        try
        {
            await hook();
        }
        catch (Exception ex)
        {
            Log.Error("run setup again failed", ex);
        }

        // The window is already showing, so the theme, appearance and language the wizard
        // chose are applied and re-read here.
        Svc.ApplyTheme();
        AppearanceApplier.Apply(Svc.Settings);

        if (!string.Equals(language, Svc.Settings.Language, StringComparison.OrdinalIgnoreCase))
            Loc.Instance.SetLanguage(Svc.Settings.Language);

        // ReadSettings runs under _suspend, so refreshing the controls after the wizard writes
        // nothing back.
        ReadSettings(Svc.Settings);
        LoadAbout();
    }

    [RelayCommand]
    private void OpenLogs()
    {
        if (!DesignMode) Browser.Reveal(AppPaths.LogDir);
    }

    // ---------------------------------------------------------------- about -

    [RelayCommand]
    private void OpenSettingsFolder()
    {
        if (!DesignMode) Browser.Reveal(AppPaths.ConfigDir);
    }

    /// <summary>Opens the in-app support page when the user can see it; otherwise the mail client.</summary>
    [RelayCommand]
    private void ContactSupport()
    {
        if (DesignMode) return;

        // The support page is used only if the feature exists, someone is signed in and the page
        // is visible to them. Otherwise the mail client opens.
        if (FeatureCatalog.Find("support") is { } support
            && Svc.Auth is { } auth && support.IsVisibleTo(auth))
        {
            Svc.Nav.GoTo("support");
            return;
        }

        Browser.Open("mailto:" + Loc.T("settings.about.support_email"));
    }

    [RelayCommand]
    private void ToggleLicences() => ShowLicences = !ShowLicences;

    partial void OnShowLicencesChanged(bool value) => OnPropertyChanged(nameof(LicencesToggleText));

    public string LicencesToggleText =>
        Loc.T(ShowLicences ? "settings.about.licences.hide" : "settings.about.licences.show");

    // --------------------------------------------------------------- sign out -

    [RelayCommand]
    private async Task SignOut()
    {
        if (DesignMode) return;

        var confirmed = await Svc.Dialogs.ConfirmAsync(
            Loc.T("settings.signout.title"),
            Loc.T("settings.signout.body"),
            Loc.T("settings.signout.confirm"),
            Loc.T("common.cancel"),
            true);

        if (confirmed) await Svc.Auth.SignOutAsync();
    }
}
