using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Wizards.Terminal;

/// <summary>
/// Terminal onboarding: email first, then what the terminal is (Device vs Panel).
/// </summary>
public sealed partial class AddTerminalViewModel : ObservableObject
{
    /// <summary>Primary action or the last device's "Add another".</summary>
    public IAsyncRelayCommand SaveLocationCommand { get; }
    public IRelayCommand AddAnotherCommand { get; }
    public IAsyncRelayCommand CopyInstructionsCommand { get; }
    public IRelayCommand<TerminalTypeOption> SelectTypeCommand { get; }

    [ObservableProperty] public partial bool CreateErrorIsNotice { get; set; }
    [ObservableProperty] public partial string? CreateError { get; set; }
    [ObservableProperty] public partial bool CanSaveLocation { get; set; }
    [ObservableProperty] public partial bool FooterHintIsBlocking { get; set; }
    [ObservableProperty] public partial string? FooterHint { get; set; }
    /// <summary>
    /// Shows "Continue" until something assigns a different label.
    /// </summary>
    [ObservableProperty] public partial string ContinueLabel { get; set; } = "Continue";

    [ObservableProperty] public partial string? Email { get; set; }

    /// <summary>Show the red validation tint on the email field.</summary>
    [ObservableProperty] public partial bool EmailShowsError { get; set; }
    /// <summary>Helper text under the email field stays neutral rather than red.</summary>
    [ObservableProperty] public partial bool EmailHelpIsNeutral { get; set; }
    /// <summary>Helper line under the email field.</summary>
    [ObservableProperty] public partial string? EmailHelp { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null, unlike the other message properties, so bindings
    /// always read a string.
    /// </summary>
    [ObservableProperty] public partial string AddLocationError { get; set; } = string.Empty;
    [ObservableProperty] public partial string? AssignmentHint { get; set; }

    /// <summary>
    /// The wizard opens on the email step. The two step flags are separate properties, so anything
    /// that changes steps has to set both.
    /// </summary>
    [ObservableProperty] public partial bool IsEmailStep { get; set; } = true;
    [ObservableProperty] public partial bool IsTypeStep { get; set; }

    /// <summary>Panel (Android tablet) or Device (iPadOS / Windows).</summary>
    public IReadOnlyList<TerminalTypeOption> Types { get; }

    // Post-create state shown once the terminal has been added.
    [ObservableProperty] public partial bool ShowDone { get; set; }
    [ObservableProperty] public partial string? DoneHeadline { get; set; }
    [ObservableProperty] public partial string? DoneSummary { get; set; }
    [ObservableProperty] public partial string? DoneName { get; set; }
    [ObservableProperty] public partial string? DoneEmail { get; set; }
    [ObservableProperty] public partial string? DoneBrand { get; set; }
    [ObservableProperty] public partial string? DoneLocation { get; set; }
    [ObservableProperty] public partial string? DoneType { get; set; }
    [ObservableProperty] public partial string? DeviceStep1 { get; set; }
    [ObservableProperty] public partial string? DeviceStep2 { get; set; }
    [ObservableProperty] public partial string? DeviceStep3 { get; set; }
    [ObservableProperty] public partial string? OneTabletBody { get; set; }
    [ObservableProperty] public partial string? AnotherLabel { get; set; }
}

/// <summary>One row on the type step. Device needs iPadOS (Safari kiosk) or Windows (browser app mode); Panel is Android only.</summary>
public sealed class TerminalTypeOption(MaterialIconKind icon, string title, string body)
    : ObservableObject
{
    /// <summary>
    /// Icon, title and body are fixed by the primary constructor. Only IsSelected changes after
    /// construction.
    /// </summary>
    public MaterialIconKind Icon { get; } = icon;
    public string Title { get; } = title;
    /// <summary>What will happen, and who it suits — shown under each title.</summary>
    public string Body { get; } = body;
    /// <summary>What counts as a device of this kind.</summary>
    public string? Examples { get; init; }

    /// <summary>
    /// SetProperty raises PropertyChanged only when the value differs, so selecting the row that is
    /// already selected sends no notification.
    /// </summary>
    public bool IsSelected
    {
        get;
        set => SetProperty(ref field, value);
    }
}
