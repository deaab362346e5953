using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core;
using System;
using System.ComponentModel;
using System.IO;

namespace ZalvoVo.Desktop.Features.Wizards.Staff;

/// <summary>
/// Code-behind of the Add-staff wizard. Two pieces only, both view-side:
/// keyboard focus (the current step's control is focused when the view is
/// attached and again after the step advances, the print view opens or the
/// wizard finishes), and rendering the badge card to PNG bytes (only the
/// view has a UI thread; the VM just asks for the bytes).</summary>
public partial class AddStaffView : UserControl
{
    private AddStaffViewModel? _vm;

    public AddStaffView()
    {
        InitializeComponent();
        // The rail, chips, option rows and summary lines are built by the templates of this view's
        // other pieces.
        Rail.ItemTemplate = StepRailItemTemplate;
        JobChips.ItemsPanel = ChipPanelTemplate;
        JobChips.ItemTemplate = ChipTemplate;
        BrandList.ItemTemplate = new FuncDataTemplate<BrandOption>((_, _) => BuildBrandOption(null!));
        LocationList.ItemTemplate = new FuncDataTemplate<LocationOption>((_, _) => BuildLocationRow());
        LocationList.ItemsPanel = new FuncTemplate<Panel?>(BuildLocationsPanel);
        SummaryList.ItemTemplate = new FuncDataTemplate<SummaryRow>((_, _) => BuildSummary());
        // Rebinds on every DataContext change; null or a non-wizard object only detaches.
        DataContextChanged += (_, _) => Bind(DataContext as AddStaffViewModel);
        SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);
        AttachedToVisualTree += (_, _) => FocusForStep();
    }

    private void Bind(AddStaffViewModel? vm)
    {
        // Detach the old VM first so it no longer refocuses this view or renders through it.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmChanged;
            _vm.RenderBadgeCard = null;
        }
        _vm = vm;
        if (vm is null) return;
        vm.PropertyChanged += OnVmChanged;
        vm.RenderBadgeCard = RenderBadgeCard;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AddStaffViewModel.Step)
            or nameof(AddStaffViewModel.IsFinished)
            or nameof(AddStaffViewModel.IsPrintViewOpen))
        {
            FocusForStep();
        }
    }

    private void FocusForStep()
    {
        // Posted at Loaded priority so focus lands after the new step's controls are laid out;
        // each queued call re-reads the VM state when it runs, so several property changes in a
        // row end on the latest state.
        Dispatcher.UIThread.Post(() =>
        {
            if (_vm is null || _vm.IsBlocked) return;
            // The print view wins over the finished state, which wins over the step; an unknown
            // step falls back to the view itself.
            Control target = _vm.IsPrintViewOpen ? PrintButton
                : _vm.IsFinished ? this
                : _vm.Step switch
                {
                    AddStaffViewModel.NameStep => NameBox,
                    AddStaffViewModel.EmailStep => EmailBox,
                    AddStaffViewModel.JobStep => JobBox,
                    AddStaffViewModel.BrandStep => BrandList,
                    AddStaffViewModel.LocationStep => LocationList,
                    _ => (Control)this,
                };
            target.Focus();
            // Caret to the end, so going back to a filled field continues its existing text.
            if (target is TextBox tb) tb.CaretIndex = tb.Text?.Length ?? 0;
        }, DispatcherPriority.Loaded);
    }

    private void ApplyLayout(double width)
    {
        // Example: width 954 gives inner 940, enough for the rail (600) and the preview column
        // (940).
        var inner = width - 14; // Scroller's own scrollbar gutter
        bool wide = inner >= 940;
        bool split = inner >= 600;
        var cols = WizardGrid.ColumnDefinitions;
        cols[0].Width = split ? new GridLength(210) : new GridLength(0);
        cols[1].Width = split ? new GridLength(24) : new GridLength(0);
        cols[3].Width = wide ? new GridLength(24) : new GridLength(0);
        cols[4].Width = wide ? new GridLength(250) : new GridLength(0);
        Rail.IsVisible = split;
        PreviewColumn.IsVisible = wide;

        // Done view: the two cards side by side where there's room, stacked
        // where there isn't.
        bool doneSide = inner >= 680;
        var dcols = DoneGrid.ColumnDefinitions;
        dcols[0].Width = doneSide ? new GridLength(300) : new GridLength(1, GridUnitType.Star);
        dcols[1].Width = doneSide ? new GridLength(24) : new GridLength(0);
        dcols[2].Width = doneSide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // When stacked, the right card moves to row 1 of column 0, and a top margin takes the
        // place of the 24 px column gap.
        Grid.SetRow(DoneRight, doneSide ? 0 : 1);
        Grid.SetColumn(DoneRight, doneSide ? 2 : 0);
        DoneRight.Margin = doneSide ? default : new(0, 16, 0, 0);

        // Print view: sheet + heads-up card side by side where there's
        // room, stacked where there isn't.
        bool printSide = width >= 640;
        // The print layout switches on the full width, without subtracting the gutter.
        PrintGrid.ColumnDefinitions[1].Width =
            printSide ? new GridLength(28) : new GridLength(0);
        Grid.SetRow(PrintSide, printSide ? 0 : 1);
        Grid.SetColumn(PrintSide, printSide ? 2 : 0);
        PrintSide.Margin = printSide ? default : new(0, 20, 0, 0);
    }

    /// <summary>Called by the VM (via <c>RenderBadgeCard</c>) when the user
    /// prints. Renders the badge sheet at 3x (288 DPI) and returns it as PNG
    /// bytes. Null if the sheet is not laid out or on any failure. Never
    /// throws.</summary>
    private byte[]? RenderBadgeCard()
    {
        try
        {
            var target = BadgeSheet;
            if (target.Bounds.Width <= 0 || target.Bounds.Height <= 0)
                return null; // not laid out
            // Rounded up so no edge pixel is cut: a 320.5-wide sheet gives 962 pixels. 288 DPI is
            // 3 x 96, matching the 3x pixel scale.
            int width = (int)Math.Ceiling(target.Bounds.Width * 3);
            int height = (int)Math.Ceiling(target.Bounds.Height * 3);
            using var bmp = new RenderTargetBitmap(new PixelSize(width, height), new Avalonia.Vector(288, 288));
            bmp.Render(target);
            using var ms = new MemoryStream();
            bmp.Save(ms);
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            Log.Error("wizard-staff: could not render the badge card", ex);
            return null;
        }
    }
}
