using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

/// <summary>
/// Logic of RegionStepView. In a narrow window the preview shows as a strip and the
/// settings rows move below it; the date list runs in one or two columns, and the clock
/// and week sit side by side or one under the other. Ctrl/⌘+F opens the time zone
/// picker and puts the cursor in the search.
/// </summary>
public partial class RegionStepView : UserControl
{
    // Below this width, a column under the form; above it, a column on the right.
    private const double StackBelow = 820;

    private RegionStepViewModel? _vm;

    private TextBox? ZoneSearch => this.FindControl<TextBox>("ZoneSearch");
    private ListBox? DateList => this.FindControl<ListBox>("DateList");

    public RegionStepView()
    {
        InitializeLayout();
        SizeChanged += (_, e) => Relayout(e.NewSize.Width);
        Loaded += (_, _) => Relayout(Bounds.Width);
        DataContextChanged += (_, _) => Watch(DataContext as RegionStepViewModel);
        DetachedFromVisualTree += (_, _) => Watch(null);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F && (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
        {
            _vm?.OpenZonePicker();
            // If the picker is already open, no change event may arrive, so focus is requested
            // here as well.
            FocusZoneSearch();
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    private void Watch(RegionStepViewModel? vm)
    {
        // Detach from the previous view model first so handlers never stack up.
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = vm;
        if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(RegionStepViewModel.IsZonePickerOpen)) return;
        if (_vm?.IsZonePickerOpen == true) FocusZoneSearch();
    }

    /// <summary>
    /// Posted at Input priority so focus lands once the opened picker is laid out; focusing right
    /// away can reach a search box that is not yet shown.
    /// </summary>
    private void FocusZoneSearch() =>
        Dispatcher.UIThread.Post(() => ZoneSearch?.Focus(), DispatcherPriority.Input);

    private void Relayout(double width)
    {
        // Ignores zero width before the first layout.
        if (width <= 0) return;
        var preview = this.FindControl<Border>("PreviewCard");
        var strip = this.FindControl<Border>("PreviewStrip");
        var column = this.FindControl<StackPanel>("SettingsColumn");
        if (preview is null || strip is null || column is null) return;

        bool stacked = width < StackBelow;
        preview.IsVisible = !stacked;
        strip.IsVisible = stacked;
        Grid.SetRow(column, stacked ? 1 : 0);

        // Width 1000 gives 660: two date columns, clock and week side by side. Width 820 gives
        // 480: two date columns, clock and week stacked.
        double cardWidth = stacked ? width : width - 340;
        if (DateList?.ItemsPanelRoot is UniformGrid dates)
            dates.Columns = cardWidth < 480 ? 1 : 2;

        bool wide = cardWidth >= 620;
        var clock = this.FindControl<UniformGrid>("ClockWeek");
        if (clock is not null) clock.Columns = wide ? 2 : 1;
        var week = this.FindControl<StackPanel>("WeekBlock");
        if (week is not null) week.Margin = wide ? default : new Thickness(0, 18, 0, 0);
    }
}
