using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalvoVo.Desktop.ViewModels;

/// <summary>
/// A page that walks through numbered steps. Continue moves on when the current step can
/// advance; on the last step it runs <see cref="FinishAsync"/>, and a true answer marks the
/// page finished. The wizards draw their own rail and buttons from these members.
/// </summary>
public abstract partial class StepperPageViewModel : PageViewModel
{
    [ObservableProperty] private int _step;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isFinished;

    protected abstract int StepCount { get; }

    /// <summary>Whether the given step's answers are enough to go past it.</summary>
    protected virtual bool CanAdvance(int step) => true;

    /// <summary>Runs on Continue from the last step; true finishes the page.</summary>
    protected virtual Task<bool> FinishAsync() => Task.FromResult(true);

    public bool IsFirstStep => Step <= 0;

    public bool IsLastStep => Step >= StepCount - 1;

    /// <summary>Share of the steps behind the current one (0 on the first step).</summary>
    public double Progress => StepCount <= 0 ? 0 : (double)Math.Clamp(Step, 0, StepCount) / StepCount;

    public bool CanContinue => !IsBusy && !IsFinished && CanAdvance(Step);

    partial void OnStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsFirstStep));
        OnPropertyChanged(nameof(IsLastStep));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(CanContinue));
    }

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanContinue));

    partial void OnIsFinishedChanged(bool value) => OnPropertyChanged(nameof(CanContinue));

    [RelayCommand]
    private async Task Continue()
    {
        if (IsBusy || IsFinished || !CanAdvance(Step)) return;
        if (!IsLastStep)
        {
            Step++;
            return;
        }
        await Finish();
    }

    [RelayCommand]
    private void StepBack()
    {
        if (IsBusy || IsFinished || IsFirstStep) return;
        Step--;
    }

    [RelayCommand]
    private async Task Finish()
    {
        if (IsBusy || IsFinished || !IsLastStep) return;
        IsBusy = true;
        try
        {
            if (await FinishAsync()) IsFinished = true;
        }
        finally { IsBusy = false; }
    }
}
