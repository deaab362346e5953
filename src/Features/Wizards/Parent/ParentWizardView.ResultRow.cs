/*
 * Builds, in code rather than markup, the visual for one selectable person entry in the parent
 * wizard's list, plus a wrapping panel to lay the entries out. Each row is a button whose bindings
 * read the item it is templated for. Its click goes to a command on the enclosing UserControl's
 * DataContext, with the item as the parameter. Styling comes from the pw-row, pw-avatar, pw-check,
 * body and muted classes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;      // for the file/folder picker
using Avalonia;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Input;          // ICommand
using System.Collections.Generic;    // List

namespace ZalvoVo.Desktop.Features.Wizards.Parent
{
    public partial class ParentWizardView : UserControl
    {
        private static partial class ItemTemplates
        {
            public static Control BuildPersonRow()
            {
                var row = new Button();
                row.Classes.Add("pw-row");
                // The "selected" class tracks the item's IsSelected, so styles keyed on that class
                // can mark chosen rows.
                row.BindClass("selected", new Binding("IsSelected"), null);
                row.Bind(ToolTip.TipProperty, new Binding("ToggleTip"));
                // The row's own DataContext is the item, so the command is found by walking up to
                // the nearest UserControl and binding through its DataContext.
                row.Bind(Button.CommandProperty, new Binding("DataContext.ToggleChildCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // An empty binding passes the whole item, so the command receives the person that
                // was clicked.
                row.Bind(Button.CommandParameterProperty, new Binding());

                // The avatar, brand and check columns have fixed widths of 44, 220 and 40, and the
                // name takes the rest: a 704-wide row leaves 400 for it.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("44,*,220,40") };
                row.Content = grid;

                var avatarText = new TextBlock();
                avatarText.Bind(TextBlock.TextProperty, new Binding("Initials"));
                var avatar = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = avatarText
                };
                avatar.Classes.Add("pw-avatar");
                grid.Children.Add(avatar);

                var name = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(name, 1);
                name.Classes.Add("body");
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                grid.Children.Add(name);

                var details = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(details, 2);
                details.Classes.Add("body");
                details.Classes.Add("muted");
                details.Bind(TextBlock.TextProperty, new Binding("BrandName"));
                grid.Children.Add(details);

                // Nothing here hides the check icon; its look is set only through the pw-check
                // class.
                var check = new MaterialIcon
                {
                    Kind = MaterialIconKind.CheckCircle,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(check, 3);
                check.Classes.Add("pw-check");
                grid.Children.Add(check);

                return row;
            }

            public static Panel BuildItemsPanel() => new WrapPanel();
        }
    }
}
