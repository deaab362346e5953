/*
 * View-model types for a person detail screen: a tone-tagged state pill, a header fact chip, brand
 * and location combo-box entries, and one weekday row of a work schedule. The option classes
 * return Name from ToString, so a combo box shows the name while the object still carries its Id.
 * ScheduleDayVm runs the owner's callback whenever AM or PM changes, except while Set loads both
 * values.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.People.Detail;

/// <summary>A rendered state pill (teal / ok / warn / err / neutral).</summary>
public sealed class PillVm
{
    public string Text { get; }
    /// <summary>
    /// Tones are matched exactly and case-sensitively, so the default "neutral" or any other tone
    /// leaves all four flags false.
    /// </summary>
    public bool IsTeal => _tone == "teal";
    public bool IsOk => _tone == "ok";
    public bool IsWarn => _tone == "warn";
    public bool IsErr => _tone == "err";

    public PillVm(string text, string tone = "neutral")
    {
        Text = text;
        _tone = tone;
    }

    private readonly string _tone;
}

/// <summary>A header meta chip: icon + (label) value, muted when missing.</summary>
public sealed class FactVm
{
    public string Label { get; }
    public string Value { get; }
    public MaterialIconKind Icon { get; }
    public bool IsMissing { get; }

    public FactVm(string label, string value, MaterialIconKind icon, bool isMissing)
    {
        Label = label;
        Value = value;
        Icon = icon;
        IsMissing = isMissing;
    }
}

/// <summary>ComboBox entry: display name + id.</summary>
public sealed class BrandOption
{
    public string Id { get; }
    public string Name { get; }

    public BrandOption(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public override string ToString() => Name;
}

public sealed class LocationOption
{
    public string Id { get; }
    public string Name { get; }
    public string BrandId { get; }

    public LocationOption(string id, string name, string brandId)
    {
        Id = id;
        Name = name;
        BrandId = brandId;
    }

    public override string ToString() => Name;
}

/// <summary>One weekday row of the work-schedule grid — two toggles, AM and PM.
/// Any AM/PM combination is valid. Changes notify the owner.</summary>
public sealed partial class ScheduleDayVm : ObservableObject
{
    private readonly System.Action _onChanged;
    /// <summary>
    /// True only inside Set, where it stops the owner callback from firing.
    /// </summary>
    private bool _silent;

    public string Key { get; }
    /// <summary>
    /// Recomputed on every read rather than cached; the tooltips pass the day label and the
    /// localized AM or PM word into one shared tip text.
    /// </summary>
    public string Label => Loc.T("people-detail.day." + Key);
    public string AmTip => Loc.T("people-detail.schedule.toggle_tip", Label, Loc.T("people-detail.schedule.am"));
    public string PmTip => Loc.T("people-detail.schedule.toggle_tip", Label, Loc.T("people-detail.schedule.pm"));

    [ObservableProperty] private bool _am;

    partial void OnAmChanged(bool value)
    {
        if (!_silent) _onChanged();
    }

    [ObservableProperty] private bool _pm;

    partial void OnPmChanged(bool value)
    {
        if (!_silent) _onChanged();
    }

    /// <summary>
    /// Unlike Am and Pm, changing this does not run the owner callback.
    /// </summary>
    [ObservableProperty] private bool _isEnabled = true;

    public ScheduleDayVm(string key, System.Action onChanged)
    {
        Key = key;
        _onChanged = onChanged;
    }

    /// <summary>
    /// Am and Pm still raise property-changed notifications here, but the owner callback is skipped
    /// for both because _silent is reset only after the second assignment.
    /// </summary>
    public void Set(bool am, bool pm)
    {
        _silent = true;
        Am = am;
        Pm = pm;
        _silent = false;
    }
}
