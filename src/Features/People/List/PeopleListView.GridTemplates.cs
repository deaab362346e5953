/*
 * Handles the people list's add button and row context-menu actions, and supplies the factories
 * that build the grid's cells, role chips and item templates. Each handler resolves its target row
 * from the sender's DataContext, or from the view model's selected row when the sender has none.
 * It then forwards that row to a view-model command or copies one of its fields to the clipboard.
 * The template factories return controls whose values are bound by path, so each built control
 * shows data only once the grid gives it a row or chip as its DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.People.List;

public partial class PeopleListView
{
    /// <summary>Width of the brand filter.</summary>
    private const double BrandFilterWidth = 180;

    /// <summary>
    /// This is null until the DataContext is a PeopleListViewModel, so every handler that goes
    /// through it does nothing before the view model is attached.
    /// </summary>
    private PeopleListViewModel? Vm => DataContext as PeopleListViewModel;

    /// <summary>
    /// A context-menu item inherits the DataContext of the row it was opened on. When the sender is
    /// not a StyledElement, or its context is not a PersonRow, the selected row is used instead,
    /// and the result can still be null.
    /// </summary>
    private PersonRow? RowOf(object? sender) =>
        (sender as StyledElement)?.DataContext as PersonRow ?? Vm?.SelectedRow;

    /// <summary>The main add button: the chip's own wizard, or the whole menu when the chip has none.</summary>
    private void OnAddMainClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // With no PrimaryAddKey, the flyout of the AddMoreButton opens at the clicked button. If
        // that button is missing or has no flyout, the click does nothing.
        if (vm.PrimaryAddKey is { } key) vm.AddCommand.Execute(key);
        else if (this.FindControl<Button>("AddMoreButton")?.Flyout is { } menu) menu.ShowAt((Control)sender!);
    }

    /// <summary>
    /// The menu item's Tag carries the add key. An item without a string Tag passes null to
    /// AddCommand.
    /// </summary>
    private void OnAddItemClick(object? sender, RoutedEventArgs e) =>
        Vm?.AddCommand.Execute((sender as MenuItem)?.Tag as string);

    private void OnContextOpen(object? sender, RoutedEventArgs e) => Vm?.OpenCommand.Execute(RowOf(sender));

    private void OnContextCopyName(object? sender, RoutedEventArgs e) => Copy(RowOf(sender)?.Name);

    private void OnContextCopyEmail(object? sender, RoutedEventArgs e) => Copy(RowOf(sender)?.Email);

    private void Copy(string? text)
    {
        // Null or empty text never reaches the clipboard. The copy task is not awaited, so the
        // handler returns before the text is set.
        if (!string.IsNullOrEmpty(text)) TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text);
    }

    /// <summary>The grid's cell, chip and item templates.</summary>
    private static class GridTemplates
    {
        /// <summary>
        /// Each brand option in the filter shows its item's Name.
        /// </summary>
        public static object BrandOptionText(IServiceProvider sp) => Text("Name");

        public static object ChipPanel(IServiceProvider sp) => new WrapPanel();

        /// <summary>A role chip: its label and count; the active one wears the primary style.</summary>
        public static object RoleChip(IServiceProvider sp)
        {
            var button = new Button { Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(12, 4) };
            // The "primary" class is on only while the chip's IsActive is true, which marks the
            // selected chip.
            button.BindClass("primary", new Binding("IsActive"), null!);
            button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(Text("Label"));
            var count = Text("Count");
            count.Opacity = 0.7;
            // The count is dimmed by its 0.7 opacity and hidden entirely while ShowCount is false.
            count.Bind(Visual.IsVisibleProperty, new Binding("ShowCount"));
            row.Children.Add(count);
            button.Content = row;
            return button;
        }

        public static object PersonCell(IServiceProvider sp) => BuildPersonCell(null, null!);

        public static object EmailCell(IServiceProvider sp) => BuildContactCell(null, null!);

        /// <summary>The primary role as a pill, with "+n" for the others.</summary>
        public static object RoleCell(IServiceProvider sp)
        {
            // The left margin of 14 matches the margin that Faint gives brand and location texts,
            // so role pills line up with the other cells' text.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(14, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            row.Bind(ToolTip.TipProperty, new Binding("RolesTooltip"));
            var pill = new Border { Child = Text("RoleLabel") };
            pill.Classes.Add("pill");
            pill.BindClass("teal", new Binding("ToneTeam"), null!);
            row.Children.Add(pill);
            var extra = Text("ExtraRolesText");
            extra.Classes.Add("caption");
            // The "+n" caption shows only while HasExtraRoles is true. The tooltip on the row
            // lists all the roles.
            extra.Bind(Visual.IsVisibleProperty, new Binding("HasExtraRoles"));
            row.Children.Add(extra);
            return row;
        }

        public static object BrandCell(IServiceProvider sp) => Faint(Text("BrandText"), "HasBrand");

        public static object LocationCell(IServiceProvider sp) => Faint(Text("LocationText"), "HasLocation");

        public static object StatusCell(IServiceProvider sp) => BuildStatusCell(sp);

        /// <summary>Setup: done, awaiting or unknown.</summary>
        public static object SetupCell(IServiceProvider sp)
        {
            // The leading "!" makes Faint bind SetupUnknown itself, so the label is faint only
            // while the setup state is unknown. Independently of that, the ok and warn classes
            // follow SetupDone and SetupAwaiting.
            var text = Faint(Text("SetupLabel"), "!SetupUnknown");
            text.BindClass("ok", new Binding("SetupDone"), null!);
            text.BindClass("warn", new Binding("SetupAwaiting"), null!);
            return text;
        }

        public static object TwoFactorCell(IServiceProvider sp) => BuildTwoFactorCell();

        public static object CreatedCell(IServiceProvider sp)
        {
            var text = Text("CreatedText");
            text.Bind(ToolTip.TipProperty, new Binding("CreatedTooltip"));
            return text;
        }

        public static object GutterCell(IServiceProvider sp) => BuildEmptyCell();

        public static object SkeletonRow(IServiceProvider sp) => BuildSkeletonRow();

        /// <summary>
        /// Every template text is vertically centred and trimmed with an ellipsis, so long values
        /// never widen a column.
        /// </summary>
        private static TextBlock Text(string path)
        {
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return text;
        }

        /// <summary>A cell text, faint while <paramref name="hasValue"/> is false.</summary>
        private static TextBlock Faint(TextBlock text, string hasValue)
        {
            text.Margin = new Thickness(14, 0, 6, 0);
            // The flag is inverted before binding. For example, "HasBrand" becomes "!HasBrand", so
            // the text is faint while there is no brand. "!SetupUnknown" loses its "!" and binds
            // SetupUnknown directly.
            text.BindClass("faint", new Binding(hasValue.StartsWith('!') ? hasValue[1..] : "!" + hasValue), null!);
            return text;
        }
    }
}
