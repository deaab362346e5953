using Avalonia.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Settings;
using ZalvoVo.Desktop.Setup.Engine;
using ZalvoVo.Desktop.ViewModels;
using Avalonia.Utilities;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

/// <summary>
/// Shared behaviour for steps that configure the device rather than the session.
/// </summary>
/// <remarks>
/// Device steps are allowed to be optional, because a device left on its
/// existing settings is a working device.
/// </remarks>
public abstract class DeviceStepBase : ViewModelBase, ISetupStep, ISetupStepPresentation,
    IWeakEventSubscriber<System.ComponentModel.PropertyChangedEventArgs>
{
    public abstract string TitleKey { get; }

    /// <summary>
    /// Subscribes weakly to the shared localisation service.
    /// </summary>
    /// <remarks>
    /// Every Device step re-posts its translated text when the language changes.
    /// </remarks>
    protected DeviceStepBase()
    {
        // A weak subscription keeps the process-lifetime Loc.Instance from holding this step
        // alive.
        WeakEvents.ThreadSafePropertyChanged.Subscribe(Loc.Instance, this);
    }
    public virtual bool CanContinue => true;

    /// <summary>
    /// Device steps are always skippable. A field failing, or a device with
    /// nothing to report, must never strand the user on this step.
    /// </summary>
    public virtual bool IsSkippable => true;

    public virtual string? SubtitleKey => null;
    public virtual string? IconKind => null;
    public virtual string? ContinueLabelKey => null;

    /// <summary>
    /// Device steps draw their own header.
    /// </summary>
    public bool ShowsOwnHeader => true;

    /// <summary>
    /// Device steps are borderless: the window surface is the card.
    /// </summary>
    public bool IsBorderless => true;

    /// <summary>
    /// Device steps are local-only, so there is nothing to wait on.
    /// </summary>
    public bool IsBusy => false;

    public virtual Task OnEnterAsync() => Task.CompletedTask;

    /// <summary>
    /// Device steps commit their own values as they change; leaving only saves
    /// the settings and never fails.
    /// </summary>
    public virtual Task<bool> OnLeavingAsync()
    {
        // Values are committed as they change, so leaving only saves.
        SaveSettings();
        return Task.FromResult(true);
    }

    /// <summary>
    /// True when the language is right-to-left but has no translations, so this
    /// step is showing fallback text.
    /// </summary>
    public bool IsRtlFallback
        => Loc.Instance.IsRightToLeft && !Loc.Instance.HasTranslations(Loc.Instance.Language);

    /// <summary>
    /// Subclasses refresh language-dependent state (e.g. a live preview that
    /// builds formatted text) wanting to re-render when the language changes.
    /// </summary>
    protected virtual void OnLanguageChanged()
    { }

    /// <summary>
    /// Re-pushes language-dependent properties when the language changes so the
    /// view re-resolves them.
    /// </summary>
    private void LanguageChanged()
    {
        // IsRtlFallback depends on the language, so it is raised before the subclass hook runs.
        OnPropertyChanged(nameof(IsRtlFallback));
        OnLanguageChanged();
    }

    /// <summary>
    /// Applies a settings change and re-applies accessibility through
    /// <see cref="Svc.ApplyAccessibility"/>.
    /// </summary>
    protected static void UpdateSettings(System.Action<AppSettings> change)
    {
        // Host services do not exist in design mode.
        if (PageViewModel.DesignMode || Svc.Settings is null) return;
        // Mutates the shared settings in place and re-applies accessibility. It does not save;
        // SaveSettings does that.
        change(Svc.Settings);
        Svc.ApplyAccessibility();
    }

    /// <summary>
    /// Saves now rather than waiting for teardown.
    /// </summary>
    /// <remarks>
    /// A choice must survive the user closing the wizard without finishing it.
    /// </remarks>
    protected static void SaveSettings()
    {
        if (PageViewModel.DesignMode || Svc.Settings is null) return;
        // Writes to disk now, so a choice survives the wizard closing before it finishes.
        Svc.Settings.Save();
    }

    // Weak-event subscription: the subscriber is this step view model, never
    // the process-lifetime Loc.Instance singleton, so dropping the step lets
    // it collect.
    void IWeakEventSubscriber<System.ComponentModel.PropertyChangedEventArgs>.OnEvent(
        object? sender, WeakEvent ev, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Language changes matter here. Other Loc property changes are ignored.
        if (e.PropertyName != nameof(Loc.Language)) return;
        // The event can arrive on any thread. Property notifications must be raised on the UI
        // thread, so the work runs inline there or is posted otherwise.
        if (Dispatcher.UIThread.CheckAccess()) LanguageChanged();
        else Dispatcher.UIThread.Post(LanguageChanged);
    }
}
