using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

/// <summary>
/// One stop on the left rail. It pairs the step's number and title with what
/// the spine knows about it, so the rail can render a step as upcoming,
/// current or done — the value filled in once a step has been answered.
/// </summary>
public sealed partial class RailItem(int index, ChildStepViewModel step, AddChildViewModel wizard)
    : ObservableObject
{
    /// <summary>
    /// Both flags feed IsUpcoming and ShowNumber, so each raises change notices for them; without
    /// that the badge and rail state would stay stale after a step moves on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpcoming), nameof(ShowNumber))]
    private bool _isCurrent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpcoming), nameof(ShowNumber))]
    private bool _isDone;

    /// <summary>
    /// A null or empty value hides the rail line, since HasValue depends on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValue))]
    private string? _value;

    [ObservableProperty]
    private bool _canJump;

    /// <summary>
    /// Zero-based; the badge shows Index + 1, so index 0 prints "1".
    /// </summary>
    public int Index { get; } = index;
    public ChildStepViewModel Step { get; } = step;

    /// The number printed in the badge. The badge swaps it for a check mark
    /// once the step is done, so it is only the number while it is not.
    public string Number => (Index + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);

    public string Title => Step.RailTitle;

    public bool IsUpcoming => !IsCurrent && !IsDone;
    public bool ShowNumber => !IsDone;

    /// <summary>
    /// Whether there is anything to show. The rail line is empty until a step
    /// has been answered.
    /// </summary>
    public bool HasValue => !string.IsNullOrEmpty(Value);

    /// <summary>
    /// Computed on each read and never raised as changed.
    /// </summary>
    public string JumpTip => Loc.T("wizard-child.rail.jump", Title);

    [RelayCommand]
    private void Jump() => wizard.JumpTo(Index);
}

/// <summary>One row in the detail pane, i.e. a value shown that the parent can
/// check and proceed with.</summary>
public sealed record DoneRow(MaterialIconKind Icon, string Label, string Value, bool IsFaint);
