/*
 * Builds two data-grid cell templates in code, binding each control to properties of the row's
 * data context. Each cell stacks two alternative children in a Panel and shows only one of them,
 * chosen by a boolean binding and its negation. The tag cell shows either a styled tag with an
 * optional colour dot or plain fallback text. The status cell shows the same label in a pill that
 * gets the "ok" class or one that doesn't.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;

namespace ZalvoVo.Desktop.Features.External.Children;

public partial class ExternalChildrenView : UserControl
{
    static Control BuildTagCell()
    {
        // Panel overlays its children, so HasTag and !HasTag decide which one child is shown.
        var root = new Panel();

        var tag = new Border();
        root.Children.Add(tag);
        tag.Classes.Add("tag");
        tag.Bind(IsVisibleProperty, new Binding("HasTag"));
        tag.Bind(ToolTip.TipProperty, new Binding("TagText"));

        // The Auto column sizes to the dot and the star column gives the text the remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        tag.Child = grid;

        var dot = new Ellipse();
        grid.Children.Add(dot);
        dot.Classes.Add("branddot");
        dot.Bind(Shape.FillProperty, new Binding("TagBrush"));
        dot.Bind(IsVisibleProperty, new Binding("HasTagBrush"));

        var text = new TextBlock();
        grid.Children.Add(text);
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("TagText"));

        var none = new TextBlock();
        root.Children.Add(none);
        none.Classes.Add("cell");
        none.Classes.Add("none");
        // The "!" prefix in an Avalonia binding path negates the bound boolean.
        none.Bind(IsVisibleProperty, new Binding("!HasTag"));
        none.Bind(TextBlock.TextProperty, new Binding("TagText"));

        return root;
    }

    static Control BuildStatusCell()
    {
        // Left and Center alignment keep the pill sized to its text instead of stretching across
        // the cell.
        var root = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };

        var okPill = new Border();
        root.Children.Add(okPill);
        okPill.Classes.Add("pill");
        okPill.Classes.Add("ok");
        okPill.Bind(IsVisibleProperty, new Binding("IsOk"));

        var okText = new TextBlock();
        okPill.Child = okText;
        okText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));

        // This pill differs from okPill only by lacking the "ok" class, so styles keyed on that
        // class set their looks apart.
        var pill = new Border();
        root.Children.Add(pill);
        pill.Classes.Add("pill");
        pill.Bind(IsVisibleProperty, new Binding("!IsOk"));

        var text = new TextBlock();
        pill.Child = text;
        text.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));

        return root;
    }
}
