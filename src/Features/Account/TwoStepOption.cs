using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Account;

/// <summary>
/// One option row in the two-step verification dialog, as a view-model: key, icon, texts and
/// the selected / saving / saved / recommended states that drive the row's check and badge.
/// </summary>
public sealed partial class TwoStepOption : ObservableObject
{
    public TwoStepOption(string key, MaterialIconKind icon,
        Func<TwoStepOption, Task> choose)
    {
        Key = key;
        Icon = icon;
        // The command starts choose and does not wait for it. A fault in the returned task is not
        // seen by the command. The callback gets this row.
        ChooseCommand = new RelayCommand(() => _ = choose(this));
    }

    /// <summary>Also used to find "my" row when the server's answer is applied.</summary>
    public string Key { get; }

    public MaterialIconKind Icon { get; }

    public IRelayCommand ChooseCommand { get; }

    /// <summary>
    /// Each flag names every computed property that reads it. A new reader must be added here too,
    /// or the view won't refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCheck), nameof(ShowRecommended))]
    private bool _isSelected;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCheck))]
    private bool _isSaving;                                   // this row is in flight; its check hides

    /// <summary>
    /// While this flash is on, ShowCheck is false even for the selected row.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCheck))]
    private bool _showSaved;                                  // the brief "saved" flash

    /// <summary>Only the server's recommendation shows the shared "Recommended" badge.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowRecommended))]
    private bool _isRecommended;

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _subtitle = "";
    /// <summary>
    /// Bound directly by the view. Nothing in this class reads or sets it.
    /// </summary>
    [ObservableProperty] private bool _isEnabled = true;

    /// <summary>The persistent check belongs to the applied value — hidden while saving or flashing "saved".</summary>
    public bool ShowCheck => IsSelected && !IsSaving && !ShowSaved;

    /// <summary>Hidden once this row is selected or while it is saving.</summary>
    public bool ShowRecommended => IsRecommended && !IsSelected && !IsSaving;
}
