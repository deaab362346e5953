using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Settings;

/// <summary>One category in the Settings sidebar.</summary>
public sealed partial class SettingsCategory : ObservableObject
{
    private readonly Action<string> _select;

    public SettingsCategory(string key, MaterialIconKind icon, Action<string> select)
    {
        _select = select;
        Key = key;
        Icon = icon;
    }

    /// <summary>The stable key — also the selector's lookup key and the Avalonia style class.</summary>
    public string Key { get; }

    public MaterialIconKind Icon { get; }

    /// <summary>The heading shown for the category once it is selected.</summary>
    public string Title => Loc.T("settings.cat." + Key);

    /// <summary>The one-line description under the heading.</summary>
    public string Description => Loc.T("settings.cat." + Key + ".desc");

    [ObservableProperty] private bool _isActive;

    /// <summary>
    /// The generated SelectCommand only reports the key; marking the category active is left to the
    /// owner's callback.
    /// </summary>
    [RelayCommand]
    private void Select() => _select(Key);

    /// <summary>Re-reads the visible strings — the language changed while the page was open.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
    }
}

/// <summary>
/// One choice inside a single-choice setting: a radio-style row rather than an exclusive button,
/// so the field reads as "choose one" instead of looking like a control is disabled.
/// </summary>
public sealed partial class SettingChoice : ObservableObject
{
    /// <summary>
    /// Text sources are kept as functions so each read follows the current language, which is what
    /// Refresh relies on.
    /// </summary>
    private readonly Func<string> _label;
    private readonly Func<string>? _detail;
    private readonly Func<string>? _badge;

    public SettingChoice(object value, Func<string> label, Func<string>? detail = null,
        Func<string>? badge = null, string group = "")
    {
        Value = value;
        _label = label;
        _detail = detail;
        _badge = badge;
        Group = group;
    }

    public object Value { get; }

    public string Group { get; }

    /// <summary>The option's name on its own — the thing that is always read and always shown.</summary>
    public string Label => _label();

    /// <summary>
    /// The one line of prose that helps choose — shown only on the selected option, so the field
    /// is read as "here is what you picked and what it means" rather than as a form of help text.
    /// </summary>
    public string? Detail => _detail?.Invoke();

    /// <summary>Whether there is a line to show.</summary>
    public bool HasDetail => !string.IsNullOrEmpty(Detail);

    /// <summary>
    /// A malus line shown on every option rather than only the selected one — a drawback is the
    /// one thing a person must weigh <i>before</i> committing, which is why it cannot share a
    /// line with the selected-only explanation.
    /// </summary>
    public string? Badge => _badge?.Invoke();

    /// <summary>Whether there is a badge to show.</summary>
    public bool HasBadge => !string.IsNullOrEmpty(Badge);

    /// <summary>
    /// The row's language-dependent text, re-read after a language change.
    /// </summary>
    public void Refresh()
    {
        // HasDetail and HasBadge are computed, so they need their own notifications next to the
        // texts they depend on.
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(HasDetail));
        OnPropertyChanged(nameof(Badge));
        OnPropertyChanged(nameof(HasBadge));
    }

    /// <summary>Raised when the user picks this option — the panel applies the choice.</summary>
    public event Action<SettingChoice>? Picked;

    [ObservableProperty]
    private bool _isSelected;

    partial void OnIsSelectedChanged(bool value)
    {
        // Only the row becoming selected raises Picked, so the row being deselected stays silent
        // and a pick fires once. Setting IsSelected to true in code also raises it, so set the
        // initial selection before subscribing. Setting it to true again when it is already true
        // raises nothing.
        if (value)
        {
            Picked?.Invoke(this);
        }
    }

    /// <summary>
    /// A control that shows the item without a template displays its label.
    /// </summary>
    public override string ToString() { return this.Label; }
}

/// <summary>One switchable notification topic.</summary>
public sealed partial class NotificationTopic : ObservableObject
{
    private readonly Action<string, bool> _changed;

    public NotificationTopic(string key, bool isOn, Action<string, bool> changed)
    {
        _changed = changed;
        Key = key;
        // The field is assigned directly so the starting value does not call the callback and is
        // not taken for a user change.
        _isOn = isOn;
    }

    /// <summary>The settings key.</summary>
    public string Key { get; }

    /// <summary>The topic's name.</summary>
    public string Title => Loc.T("settings.notif.topic." + Key);

    /// <summary>What a recipient is told is covered, under the topic name.</summary>
    public string Description => Loc.T("settings.notif.topic." + Key + ".desc");

    /// <summary>Re-reads the strings — the language changed while the page was open.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
    }

    [ObservableProperty]
    private bool _isOn;

    /// <summary>
    /// This runs on every later change, including changes made in code, and reports the topic's key
    /// with the new state.
    /// </summary>
    partial void OnIsOnChanged(bool value) => _changed(Key, value);
}

/// <summary>
/// One runtime dependency, shown on the About page.
/// </summary>
public sealed class LicenceItem
{
    public LicenceItem(string component, string licence, string url)
    {
        Component = component;
        Licence = licence;
        Url = url;
        // The command opens the address given to the constructor.
        Open = new RelayCommand(() => Browser.Open(url));
    }

    public string Component { get; }
    public string Licence { get; }
    public string Url { get; }

    public IRelayCommand Open { get; }
}
