/*
 * Models a pick-one-or-none choice where picking the selected option again clears it. Each
 * ChoiceOption keeps a reference to its group and sends its Pick command to Toggle. The group
 * alone holds SelectedKey and IsEnabled, and pushes IsSelected and IsEnabled down to every option
 * when either changes. Changed is raised only from Toggle, so Load can show a saved key without
 * notifying listeners.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

/// Pick one or pick none: making the same choice again clears it.
public sealed partial class ChoiceGroup : ObservableObject
{
    public ObservableCollection<ChoiceOption> Options { get; } = new();

    [ObservableProperty]
    private string? _selectedKey;

    /// Raised when the user picks or clears a choice; Load stays quiet.
    public event Action? Changed;

    public ChoiceGroup(params (string Key, string LabelKey, bool Warn)[] options)
    {
        foreach (var (key, labelKey, warn) in options)
        {
            Options.Add(new ChoiceOption(this, key, labelKey, warn));
        }
    }

    [ObservableProperty]
    private bool _isEnabled = true;

    internal void Toggle(string key)
    {
        // A disabled group ignores picks entirely and raises no Changed.
        if (!IsEnabled) return;
        // With "a" selected, picking "a" sets null and picking "b" sets "b"; Changed fires in both
        // cases.
        SelectedKey = SelectedKey == key ? null : key;
        Changed?.Invoke();
    }

    public void Load(string? key)
        => SelectedKey = Options.Any(o => o.Key == key) ? key : null;

    partial void OnSelectedKeyChanged(string? value)
    {
        foreach (var option in Options)
        {
            // A null value leaves every option unselected.
            option.IsSelected = option.Key == value;
        }
    }

    partial void OnIsEnabledChanged(bool value)
    {
        foreach (var option in Options) option.IsEnabled = value;
    }
}

public sealed partial class ChoiceOption : ObservableObject
{
    private readonly ChoiceGroup _group;
    private readonly string _labelKey;

    internal ChoiceOption(ChoiceGroup group, string key, string labelKey, bool warn)
    {
        _group = group;
        Key = key;
        _labelKey = labelKey;
        IsWarn = warn;
    }

    public string Key { get; }
    public string Label => Loc.T(_labelKey);
    public bool IsWarn { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tooltip))]
    private bool _isSelected;
    [ObservableProperty]
    private bool _isEnabled = true;

    /// Naming what a second tap does beats leaving "deselecting" as a discovery to make.
    public string Tooltip => IsSelected ? Loc.T("child-sec-care.morning.choice.clear_tip") : Label;

    /// <summary>
    /// The generated PickCommand is what the view binds to; it only forwards to the group, so
    /// option state never changes here directly.
    /// </summary>
    [RelayCommand]
    private void Pick() => _group.Toggle(Key);
}
