using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Setup.Engine;

// Fictional content used only by the demonstration onboarding. Nothing here is
// a real account, device or centre.

internal static class DemoIcons
{
    // Bad icon names fall back to a "not found" glyph, never a blank space.
    public static MaterialIconKind Parse(string? name)
        => name != null && Enum.TryParse<MaterialIconKind>(name, out var k) ? k : MaterialIconKind.HelpCircle;
}

/// <summary>
/// Shared base for demo pages. Leaving always succeeds because nothing is saved.
/// </summary>
internal abstract class DemoStepBase : ViewModelBase, ISetupStep, ISetupStepPresentation
{
    protected DemoStepBase(string titleKey, string subtitleKey, string icon, bool skippable)
    {
        TitleKey = titleKey;
        SubtitleKey = subtitleKey;
        IconKind = icon;
        IsSkippable = skippable;
    }

    public string TitleKey { get; }
    public string SubtitleKey { get; }
    public string IconKind { get; }
    public bool IsSkippable { get; }

    /// <summary>Overrides the standard "Continue" where a step has a more meaningful commit.</summary>
    public string? ContinueKey { get; init; }
    string? ISetupStepPresentation.ContinueLabelKey => ContinueKey;

    public virtual bool CanContinue => true;

    public Task<bool> OnLeavingAsync() => Task.FromResult(true);
}

internal sealed record DemoOption(string Title, string? Caption, string? Icon, bool Selected = false);

internal sealed partial class DemoOptionVm : ObservableObject
{
    private readonly DemoChoiceStepViewModel _owner;

    public DemoOptionVm(DemoChoiceStepViewModel owner, DemoOption o)
    {
        // Readonly is set by initializer after the owner's constructor has built these options, so
        // ShowCheck reads it from the owner instead of copying it here.
        _owner = owner;
        Title = o.Title;
        Caption = o.Caption;
        Icon = DemoIcons.Parse(o.Icon);
        // Icon is never empty because Parse falls back, so HasIcon follows the given name. An
        // unknown name still shows the help glyph.
        HasIcon = o.Icon != null;
        _isSelected = o.Selected;
    }

    public string Title { get; }
    public string? Caption { get; }
    public bool HasCaption => Caption != null;
    public MaterialIconKind Icon { get; }
    public bool HasIcon { get; }

    // The tick is a "this is chosen" mark; a read-only summary page shows none.
    public bool ShowCheck => !_owner.Readonly;

    [ObservableProperty] private bool _isSelected;
    [RelayCommand] private void Select() => _owner.Toggle(this);
}

internal sealed partial class DemoChoiceStepViewModel : DemoStepBase
{
    [ObservableProperty] private int _fitColumns;

    public ObservableCollection<DemoOptionVm> Options { get; } = new();

    /// <param name="columns">
    /// The most columns the options are laid out in; <see cref="FitTo"/>
    /// narrows this to what the available width allows.
    /// </param>
    public DemoChoiceStepViewModel(string titleKey, string subtitleKey, string icon, bool skippable,
        int columns, bool multi, bool search, params DemoOption[] options)
        : base(titleKey, subtitleKey, icon, skippable)
    {
        Columns = columns;
        // Starts at the maximum until FitTo first runs.
        _fitColumns = columns;
        Multi = multi;
        ShowSearch = search;
        foreach (var o in options) Options.Add(new DemoOptionVm(this, o));
    }

    /// <summary>
    /// FitTo allows one column per 210 of width, kept between 1 and Columns. A width of 500 with
    /// Columns 3 gives 2, and a width of 150 still gives 1.
    /// </summary>
    public int Columns { get; }

    /// <summary>
    /// What narrows on a small device is the COLUMN COUNT — never the fields
    /// themselves. Called on resize with the available width.
    /// </summary>
    public void FitTo(double width)
        => FitColumns = Math.Max(1, Math.Min(Columns, (int)(width / 210)));

    public bool Multi { get; }
    public bool ShowSearch { get; }

    /// <summary>
    /// Freezes the page as a summary, and removes the gates: nothing has to be
    /// picked before it will move on.
    /// </summary>
    public bool Readonly { get; init; }

    public override bool CanContinue => Readonly || Options.Any(o => o.IsSelected);

    public void Toggle(DemoOptionVm o)
    {
        if (Readonly) return;
        if (Multi)
        {
            o.IsSelected = !o.IsSelected;
        }
        else
        {
            // Single choice leaves the tapped option selected, so tapping it again cannot clear
            // the page. Any other preselected option is cleared.
            foreach (var other in Options) other.IsSelected = ReferenceEquals(other, o);
        }

        // CanContinue is computed, not stored, so bindings need this notice after each change.
        OnPropertyChanged(nameof(CanContinue));
    }
}

/// <summary>
/// One option in a <see cref="DemoSettingsStepViewModel"/>'s set — the same
/// "pick one" behaviour as a choice page, kept separate because these options
/// carry a scale where choice options carry an icon.
/// </summary>
internal sealed partial class DemoSegmentVm : ObservableObject
{
    private DemoSettingsStepViewModel _owner;

    public DemoSegmentVm(DemoSettingsStepViewModel owner, string label, double scale)
    {
        _owner = owner;
        Label = label;
        Scale = scale;
    }

    public string Label { get; }

    /// <summary>The factor on the native type size this option applies.</summary>
    public double Scale { get; }

    [ObservableProperty] private bool _isSelected;
    [RelayCommand] private void Select() => _owner.SelectSegment(this);
}

internal sealed record DemoToggle(string Title, string Caption, bool On);

internal sealed partial class DemoToggleVm : ObservableObject
{
    public DemoToggleVm(DemoToggle t)
    {
        Title = t.Title;
        Caption = t.Caption;
        _isOn = t.On;
    }

    public string Title { get; }
    public string Caption { get; }
    [ObservableProperty] private bool _isOn;
}
