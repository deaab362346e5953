using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Settings;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

/// <summary>
/// The privacy and data notice. On submit the acknowledgment, its time and the notice
/// version are written straight into settings, along with the auto-lock choice.
/// </summary>
[SetupStep("personalise.privacy", Phase = SetupPhase.Personalise, Order = 4)]
public sealed partial class PrivacyStepViewModel : PersonaliseStepBase
{
    /// <summary>Current notice revision, stored with the acknowledgment.</summary>
    public const int NoticeVersion = 1;

    /// <summary>The lock-timeout steps the picker offers, in minutes.</summary>
    public static readonly int[] LockChoices = { 5, 10, 15, 30, 60 };

    public override string TitleKey => "setup-personalise.privacy.rail";
    public override bool IsSkippable => false;
    public override bool CanContinue => Acknowledged;

    /// <summary>The effective downloads folder, shown in the device row.</summary>
    [ObservableProperty] private string _exportFolder = "";

    /// <summary>Whether the notice has been acknowledged; required to continue.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanContinue), nameof(ShowRequiredHint))]
    private bool _acknowledged;

    [ObservableProperty] private bool _autoLockEnabled;
    [ObservableProperty] private LockChoice _lockAfter;
    [ObservableProperty] private string? _previousAcknowledgement;

    /// <summary>Reveals the required hint. Set once the acknowledgment changes or the user tries to move on.</summary>
    private bool _touched;

    public IReadOnlyList<LockChoice> LockOptions { get; } = LockChoices.Select(m => new LockChoice(m)).ToList();

    public PrivacyStepViewModel()
    {
        var settings = Svc.Settings;
        Acknowledged = settings.PrivacyAcknowledged;
        // Setting Acknowledged above runs OnAcknowledgedChanged, which marks the step touched.
        // Clearing it here keeps the hint hidden and the stored stamp unchanged when the user
        // hasn't answered.
        _touched = false;
        AutoLockEnabled = settings.AutoLockEnabled;
        // When the stored minutes match no choice, the nearest one is picked. OrderBy is stable,
        // so a tie keeps the earlier, shorter choice: 45 is 15 away from both 30 and 60 and gives
        // 30, while 20 gives 15.
        LockAfter = LockOptions.FirstOrDefault(o => o.Minutes == settings.AutoLockMinutes)
                    ?? LockOptions.OrderBy(o => Math.Abs(o.Minutes - settings.AutoLockMinutes)).First();
        // A past acknowledgment is shown only when a stamp exists to show.
        PreviousAcknowledgement = settings.PrivacyAcknowledged && settings.PrivacyAcknowledgedAt is { } at
            ? Loc.T("setup-personalise.privacy.ack.previous", FormatWhen(at))
            : null;

        ExportFolder = settings.EffectiveDownloadsFolder;
    }

    public override Task OnEnterAsync()
    {
        // Re-read in case the user has pointed downloads elsewhere since this was constructed.
        if (!DesignMode)
        {
            ExportFolder = Svc.Settings.EffectiveDownloadsFolder;
        }
        return Task.CompletedTask;
    }

    /// <summary>The device row's body carries the live folder path, which needs the folder substituted.</summary>
    public string DeviceBody => Loc.T("setup-personalise.privacy.device.body", ExportFolder);

    /// <summary>The hint that says why Next won't move, shown only once the user has touched the checkbox or tried to move on.</summary>
    public bool ShowRequiredHint => !Acknowledged && _touched;

    public override Task<bool> OnLeavingAsync()
    {
        if (!Acknowledged)
        {
            // _touched is a plain field, so the hint binding has to be told about it by hand.
            _touched = true;
            OnPropertyChanged(nameof(ShowRequiredHint));
            return Task.FromResult(false);
        }

        if (DesignMode)
        {
            return Task.FromResult(true);
        }

        var settings = Svc.Settings;
        // A first acknowledgment, a missing stamp or a changed answer moves the stamp to now.
        if (!settings.PrivacyAcknowledged || settings.PrivacyAcknowledgedAt is null || _touched)
        {
            settings.PrivacyAcknowledgedAt = DateTimeOffset.UtcNow;
        }
        settings.PrivacyAcknowledged = true;
        settings.PrivacyNoticeVersion = NoticeVersion;
        settings.AutoLockEnabled = AutoLockEnabled;
        // With no choice selected, the stored minutes stay as they were.
        if (LockAfter is { } choice)
        {
            settings.AutoLockMinutes = choice.Minutes;
        }

        SaveSettings();
        return Task.FromResult(true);
    }

    public override void ApplyDesignData()
    {
        ExportFolder = @"C:\Users\jordan.reyes\Downloads\ZalvoVo";
        AutoLockEnabled = true;
        LockAfter = LockOptions.First(o => o.Minutes == 10);
        PreviousAcknowledgement = null;
        Acknowledged = false;
        // Clearing Acknowledged can mark the step touched, so reset it and re-notify the hint.
        _touched = false;
        OnPropertyChanged(nameof(ShowRequiredHint));
    }

    partial void OnAcknowledgedChanged(bool value)
    {
        _touched = true;
        OnPropertyChanged(nameof(ShowRequiredHint));
    }

    /// <summary>
    /// DeviceBody is computed from ExportFolder, so its binding needs a change notice.
    /// </summary>
    partial void OnExportFolderChanged(string value) => OnPropertyChanged(nameof(DeviceBody));
}

/// <summary>One entry in the lock-timeout picker. Minutes drives the setting; the label is what's shown.</summary>
public sealed class LockChoice(int minutes)
{
    public int Minutes { get; } = minutes;

    /// <summary>
    /// Sixty uses its own hour label rather than the minutes text.
    /// </summary>
    public string Label => Minutes == 60
        ? Loc.T("setup-personalise.privacy.lock.hour")
        : Loc.T("setup-personalise.privacy.lock.minutes", Minutes);
}
