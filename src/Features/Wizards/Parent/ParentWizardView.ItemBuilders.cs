/*
 * Builds, in code, the Avalonia control trees used as item templates in the parent wizard:
 * selectable brand cards, review summary rows, and a horizontal row of code chips. Each builder
 * ignores its service provider and returns a new tree whose bindings resolve against the item in
 * its DataContext. Only the brand card looks outside its item, borrowing the selection command
 * from the enclosing UserControl's DataContext. Appearance comes mostly from the style classes
 * (pw-brand, pw-code and the like) added here.
 */
namespace ZalvoVo.Desktop.Features.Wizards.Parent {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Material.Icons;
    using Material.Icons.Avalonia;

    public partial class ParentWizardView: Avalonia.Controls.UserControl
    {
        private partial class ItemBuilders
        {
            public static object BuildBrandCard(System.IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("pw-brand");
                // The selected class follows IsSelected, so styles can highlight the chosen card.
                button.BindClass("selected", new Binding("IsSelected"), null);
                button.Width = 280D;
                button.Margin = new Thickness(0D, 0D, 10D, 10D);
                // The card's own DataContext is the brand item, so the command is read from the
                // DataContext of the nearest UserControl ancestor instead.
                button.Bind(Button.CommandProperty, new Binding("DataContext.SelectBrandCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                // A path-less binding passes the brand item itself to the command.
                button.Bind(Button.CommandParameterProperty, new Binding());

                // The middle star column takes the remaining width, so long names wrap instead of
                // pushing the check icon out.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                button.Content = grid;

                // Swatch and avatar share column 0; the HasSwatch and !HasSwatch bindings keep
                // exactly one of them visible.
                var swatch = new Border();
                swatch.Classes.Add("pw-swatch");
                swatch.Bind(Border.BackgroundProperty, new Binding("Swatch"));
                swatch.Bind(Visual.IsVisibleProperty, new Binding("HasSwatch"));
                grid.Children.Add(swatch);

                var avatar = new Border();
                avatar.Classes.Add("pw-avatar");
                avatar.Bind(Visual.IsVisibleProperty, new Binding("!HasSwatch"));
                var initials = new TextBlock();
                initials.Bind(TextBlock.TextProperty, new Binding("Initial"));
                avatar.Child = initials;
                grid.Children.Add(avatar);

                var name = new TextBlock();
                Grid.SetColumn(name, 1);
                name.Classes.Add("body");
                name.FontWeight = FontWeight.SemiBold;
                name.Margin = new Thickness(12D, 0D, 12D, 0D);
                name.VerticalAlignment = VerticalAlignment.Center;
                name.TextWrapping = TextWrapping.Wrap;
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                grid.Children.Add(name);

                // The check icon's visibility is never bound, so any selected-only display of it
                // rests on the pw-radio styles.
                var mark = new MaterialIcon();
                Grid.SetColumn(mark, 2);
                mark.Classes.Add("pw-radio");
                mark.Kind = MaterialIconKind.CheckCircle;
                grid.Children.Add(mark);

                return button;
            }

            public static object BuildReviewRow(System.IServiceProvider serviceProvider)
            {
                // The fixed 120-pixel label column keeps values aligned across every review row.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("120,*") };
                grid.Margin = new Thickness(0D, 0D, 0D, 6D);

                var label = new TextBlock();
                label.Classes.Add("pw-sumlabel");
                label.VerticalAlignment = VerticalAlignment.Center;
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                grid.Children.Add(label);

                var value = new TextBlock();
                Grid.SetColumn(value, 1);
                value.Classes.Add("pw-sumvalue");
                // The muted class is applied while IsMuted is true, so empty values are dimmed
                // without changing their text.
                value.BindClass("muted", new Binding("IsMuted"), null);
                value.TextWrapping = TextWrapping.Wrap;
                value.Bind(TextBlock.TextProperty, new Binding("Value"));
                grid.Children.Add(value);

                return grid;
            }

            public static object BuildCodePanel(System.IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Template priority sets the orientation the way a template would, so a local
                // value set later still wins.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object BuildCodeChip(System.IServiceProvider serviceProvider)
            {
                var border = new Border();
                border.Classes.Add("pw-code");
                var text = new TextBlock();
                // With no path, the chip shows the item itself, for example a plain code string.
                text.Bind(TextBlock.TextProperty, new Binding());
                border.Child = text;
                return border;
            }
        }
    }
}
