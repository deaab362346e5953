using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>
/// One module's standing on the record.<para/>
/// If its construction throws, the section's body is not shown, but the screen it sits on is not taken down with it.
/// A module that fails to load reports that it has failed and offers a way to try again,
/// instead of vanishing without explanation.
/// </summary>
public sealed partial class RecordSectionSlot : ObservableObject
{
    /// <summary>
    /// Null for sections hosted through ForInstance; Retry relies on that to reload them instead of
    /// re-creating them.
    /// </summary>
    private readonly Type? _type;
    private readonly HubChild _child;

    public string Id { get; }
    public int Order { get; }
    public bool SideColumn { get; }

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private ViewModelBase? _content;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _applies = true;

    private RecordSectionSlot(string id, int order, bool side, HubChild child, Type? type)
    {
        Id = id; Order = order; SideColumn = side; _child = child; _type = type;
    }

    /// <summary>Null when the section does not apply to this child.</summary>
    internal static RecordSectionSlot? Create(RecordSectionCatalog.Entry entry, HubChild child)
    {
        var slot = new RecordSectionSlot(entry.Meta.Id, entry.Meta.Order, entry.Meta.SideColumn, child, entry.Type);
        // A section whose ShouldShow is false yields no slot. One that throws while being built
        // still yields a slot, which shows the failure notice.
        return slot.Instantiate() ? slot : null;
    }

    /// <summary>
    /// Hosts an already-constructed section.
    /// The slot does not re-create it on retry; it only reloads it.
    /// </summary>
    internal static RecordSectionSlot ForInstance(string id, int order, bool side, HubChild child,
        ViewModelBase section) =>
        new(id, order, side, child, null) { Content = section, Title = SafeTitle(section, id) };

    /// <returns>True when the section is now in place.</returns>
    private bool Instantiate()
    {
        // Reset first, so a retry starts without the previous error or a stale not-applicable
        // state.
        Error = null; Applies = true;
        try
        {
            // Only reached with a catalog type. A type that is not both a ViewModelBase and an
            // IChildRecordSection throws a cast error here or below, which lands in the catch like
            // any constructor fault.
            var section = (ViewModelBase)Activator.CreateInstance(_type!)!;
            // The title is read before ShouldShow, so a card that fails there still has a heading.
            Title = SafeTitle(section, Id);
            if (!((IChildRecordSection)section).ShouldShow(_child)) { Applies = false; return false; }
            Content = section;
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"child-record: section '{Id}' could not be created", ex);
            // A title already read is kept; only an empty one falls back to the untitled text.
            if (string.IsNullOrEmpty(Title)) Title = Loc.T("child-record.section.untitled");
            Content = null;
            Error = Loc.T("child-record.section.failed");
            return true; // keep the card on screen, with the reason in it
        }
    }

    /// <summary>
    /// Falls back to the id when the section has no title key or reading it throws.
    /// </summary>
    private static string SafeTitle(object section, string id)
    {
        try
        {
            return section is IChildRecordSection s
                ? (!string.IsNullOrEmpty(s.TitleKey) ? Loc.T(s.TitleKey!) : id)
                : id;
        }
        catch { return id; }
    }

    public async System.Threading.Tasks.Task LoadAsync()
    {
        // A slot with no content, after a failed creation, has nothing to load. It returns before
        // Error is cleared, so the creation notice stays up.
        if (Content is not IChildRecordSection s) return;
        // Clearing Error and raising IsLoading hides both the notice and the body until the load
        // ends.
        IsLoading = true; Error = null;
        try { await s.LoadAsync(_child); }
        catch (Exception ex)
        {
            Log.Error($"child-record: section '{Id}' failed to load", ex);
            Error = Loc.T("child-record.section.failed");
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task Retry()
    {
        // An instance-hosted section is never re-created, only reloaded.
        if (_type is null) { await LoadAsync(); return; }
        // On retry, a section that no longer applies loses its content and is handed to the owner
        // to remove.
        if (!Instantiate()) { Content = null; Dropped?.Invoke(this); return; }
        await LoadAsync();
    }

    /// <summary>The owner removes a slot whose section no longer applies. Only ever raised for catalog sections.</summary>
    public event Action<RecordSectionSlot>? Dropped;

    public bool HasError => Error is not null;
    public bool ShowBody => !HasError && !IsLoading && Content is not null;

    // ───── framing: a section either brings its own frame, or is placed in one ─────

    /// <summary>The section owns its whole space once <see cref="ISelfFramedSection.IsShown"/> is true.</summary>
    public bool SelfFramed => Content is ISelfFramedSection;

    /// <summary>
    /// A collapsible section that has collapsed takes its frame with it, unless it is showing an error.
    /// </summary>
    private bool Collapsed =>
        !HasError && Content is ICollapsibleSection { IsCollapsed: true };

    /// <summary>
    /// A self-framed section that fails has no frame of its own, so its error is shown in a
    /// standard card.
    /// </summary>
    public bool ShowFramedCard => Applies && (!SelfFramed || HasError) && !Collapsed;

    public bool ShowSelfFramed => Applies && SelfFramed && !HasError && !Collapsed && Content is ISelfFramedSection { IsShown: true };

    public ViewModelBase? FramedContent => SelfFramed ? null : Content;
    public ViewModelBase? SelfContent => SelfFramed ? Content : null;

    /// <summary>
    /// These derived properties get no generated change notice. Any new one that reads Content,
    /// Error or Applies must be raised here too.
    /// </summary>
    private void RaiseFraming()
    {
        OnPropertyChanged(nameof(SelfFramed));
        OnPropertyChanged(nameof(ShowFramedCard));
        OnPropertyChanged(nameof(ShowSelfFramed));
        OnPropertyChanged(nameof(FramedContent));
        OnPropertyChanged(nameof(SelfContent));
    }

    private void OnContentPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property may have changed, so it counts as a change to
        // both flags.
        if (e.PropertyName is "IsShown" or "IsCollapsed" or null) { OnPropertyChanged(nameof(ShowSelfFramed)); OnPropertyChanged(nameof(ShowFramedCard)); }

        // A section whose title key changes has its title refreshed from the sender's current key.
        if (e.PropertyName == nameof(IChildRecordSection.TitleKey) && sender is not null)
            Title = SafeTitle(sender, Id);
    }

    partial void OnContentChanged(ViewModelBase? oldValue, ViewModelBase? newValue)
    {
        // Unhooking the old content stops it from updating this slot's framing or title after it
        // has been replaced.
        if (oldValue is not null) oldValue.PropertyChanged -= OnContentPropertyChanged;
        if (newValue is not null) newValue.PropertyChanged += OnContentPropertyChanged;
        OnPropertyChanged(nameof(ShowBody));
        RaiseFraming();
    }
    /// <summary>
    /// Only ShowBody reads IsLoading; the frames stay up while loading.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(ShowBody));
    partial void OnErrorChanged(string? value) { OnPropertyChanged(nameof(HasError)); OnPropertyChanged(nameof(ShowBody)); RaiseFraming(); }
    partial void OnAppliesChanged(bool value) => RaiseFraming();
}
