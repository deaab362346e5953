/*
 * The notifications setup page's view model loads the desktop-notification, sound, name-hiding and
 * per-topic flags from the shared settings in its constructor. It lets the page toggle them and
 * writes them back only when the step is left, through the base class's single save. Preview text,
 * opacity and icons are derived properties refreshed by the change notifications declared on the
 * backing fields, so the preview follows each toggle. A test notification can be sent only while
 * desktop notifications are on, and its outcome appears as a localized message.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Settings;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

[SetupStep("personalise.notifications", Phase = SetupPhase.Personalise, Order = 1)]
public sealed partial class NotificationsStepViewModel : PersonaliseStepBase
{
    /// The topic keys; the copy is resolved through Loc keyed on the same key.
    public static readonly string[] TopicKeys = ["attendance", "consent", "support", "general"];

    /// <summary>
    /// Turning this off also disables the test command, because its CanExecute reads this flag and
    /// the attribute re-queries it on every change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewNote), nameof(PreviewOpacity), nameof(NoteIcon))]
    [NotifyCanExecuteChangedFor(nameof(SendTestCommand))]
    private bool _desktopNotifications;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SoundIcon), nameof(SoundText))]
    private bool _sounds;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewBody), nameof(PreviewNote), nameof(NoteIcon))]
    private bool _hideChildNames;

    /// <summary>
    /// Null means no test has run yet or one is being sent, and HasTestResult then hides the result
    /// line.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTestResult))]
    private string? _testResult;

    [ObservableProperty]
    private bool _testFailed;

    public ObservableCollection<TopicOption> Topics { get; } = [];

    public NotificationsStepViewModel()
    {
        var settings = Core.Svc.Settings;
        DesktopNotifications = settings.DesktopNotifications;
        Sounds = settings.NotificationSounds;
        HideChildNames = settings.HideChildNamesInNotifications;
        // Only a saved false switches a topic off; for example, with {"consent": false} saved,
        // consent starts off and the other three start on.
        foreach (var key in TopicKeys)
            // A fresh device has no saved preference for topics yet, so every
            // topic starts on; the user switches off the ones they do not want.
            Topics.Add(new TopicOption(key, !settings.NotificationTopics.TryGetValue(key, out var on) || on));
    }

    public override string TitleKey => "setup-personalise.notify.rail";

    public string PreviewBody => !HideChildNames
        ? Loc.T("setup-personalise.notify.preview.named")
        : Loc.T("setup-personalise.notify.preview.hidden");

    /// <summary>
    /// When notifications are off, the preview stays visible but dimmed to 40 percent rather than
    /// being hidden.
    /// </summary>
    public double PreviewOpacity => DesktopNotifications ? 1 : 0.4;

    public string PreviewNote => DesktopNotifications
        ? (!HideChildNames
            ? Loc.T("setup-personalise.notify.preview.names_shown")
            : Loc.T("setup-personalise.notify.preview.names_hidden"))
        : Loc.T("setup-personalise.notify.preview.off");

    /// <summary>
    /// The off state wins over the name-hiding choice, so with notifications off the bell icon
    /// shows whatever HideChildNames holds.
    /// </summary>
    public MaterialIconKind NoteIcon => !DesktopNotifications
        ? MaterialIconKind.BellOffOutline
        : (HideChildNames ? MaterialIconKind.EyeOffOutline : MaterialIconKind.EyeOutline);

    public MaterialIconKind SoundIcon => Sounds ? MaterialIconKind.VolumeHigh : MaterialIconKind.VolumeOff;

    public string SoundText => Loc.T(Sounds
        ? "setup-personalise.notify.preview.sound_on"
        : "setup-personalise.notify.preview.sound_off");

    public bool HasTestResult => TestResult is not null;

    [RelayCommand(CanExecute = nameof(DesktopNotifications))]
    private async Task SendTest()
    {
        if (DesignMode)
            return;
        // Clearing first removes the previous outcome while the send is awaited, so an old message
        // never sits beside a new attempt.
        TestResult = null;
        var sent = await Core.Svc.Notifier.SendTestAsync(
            Loc.T("setup-personalise.notify.test.title"),
            Loc.T("setup-personalise.notify.test.body"),
            Sounds);
        TestFailed = !sent;
        TestResult = Loc.T(sent ? "setup-personalise.notify.test.sent" : "setup-personalise.notify.test.failed");
    }

    /// <summary>
    /// Copies every toggle onto the live settings object and saves once, and always returns true,
    /// so leaving this step is never blocked.
    /// </summary>
    public override Task<bool> OnLeavingAsync()
    {
        if (DesignMode)
            return Task.FromResult(true);
        var settings = Core.Svc.Settings;
        settings.DesktopNotifications = DesktopNotifications;
        settings.NotificationSounds = Sounds;
        settings.HideChildNamesInNotifications = HideChildNames;
        // Each listed key overwrites or adds its entry, and saved entries under other keys are
        // left as they are.
        foreach (var topic in Topics)
            settings.NotificationTopics[topic.Key] = topic.IsOn;
        SaveSettings();
        return Task.FromResult(true);
    }

    /// <summary>
    /// Sample state for the designer: every switch on, and every topic on except "general".
    /// </summary>
    public override void ApplyDesignData()
    {
        DesktopNotifications = true;
        Sounds = true;
        HideChildNames = true;
        foreach (var topic in Topics)
            topic.IsOn = topic.Key != "general";
    }
}

public sealed partial class TopicOption : ObservableObject
{
    [ObservableProperty]
    private bool _isOn;

    /// <summary>
    /// The backing field is set directly, so the starting value raises no change notification.
    /// </summary>
    public TopicOption(string key, bool isOn)
    {
        Key = key;
        _isOn = isOn;
    }

    public string Key { get; }

    /// <summary>
    /// The localization key is built from the topic key, so "attendance" resolves
    /// "setup-personalise.notify.topic.attendance.title".
    /// </summary>
    public string Title => Loc.T("setup-personalise.notify.topic." + Key + ".title");

    public string Body => Loc.T("setup-personalise.notify.topic." + Key + ".body");

    /// <summary>
    /// Any key other than the three listed, "general" included, gets the bullhorn icon.
    /// </summary>
    public MaterialIconKind Icon => Key switch
    {
        "attendance" => MaterialIconKind.CalendarCheck,
        "consent" => MaterialIconKind.FileDocumentCheckOutline,
        "support" => MaterialIconKind.Lifebuoy,
        _ => MaterialIconKind.BullhornOutline,
    };
}
