using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons.Avalonia;
#nullable disable
namespace ZalvoVo.Desktop.Features.Children.AboutMe{

public partial class AboutMeView : Avalonia.Controls.UserControl {
    public static readonly IDataTemplate ItemTemplate =
        new FuncDataTemplate<AboutMeItem>((item, scope) => BuildItem());

    public static readonly ITemplate<Panel> ChipsPanelTemplate =
        new FuncTemplate<Panel>(() => new WrapPanel());

    public static readonly IDataTemplate HeroChipTemplate =
        new FuncDataTemplate<object>((chip, scope) => BuildHeroChip());

    private static void BindStatusClasses(StyledElement element)
    {
        element.BindClass("err", new Binding("IsErr"), null);
        element.BindClass("warn", new Binding("IsWarn"), null);
        element.BindClass("ok", new Binding("IsOk"), null);
    }

    private static Control BuildItem()
    {
        var spine = new Border();
        spine.Classes.Add("spine");
        BindStatusClasses(spine);

        var tone = new MaterialIcon();
        tone.Classes.Add("tone");
        BindStatusClasses(tone);
        tone.Bind(MaterialIcon.KindProperty, new Binding("Icon"));

        var label = new TextBlock();
        label.Classes.Add("itemlabel");
        BindStatusClasses(label);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        header.Children.Add(tone);
        header.Children.Add(label);

        var detail = new SelectableTextBlock();
        detail.Classes.Add("detail");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.TextWrapping = TextWrapping.Wrap;

        var body = new StackPanel
        {
            Margin = new Thickness(16, 13, 18, 15),
            Spacing = 7
        };
        Grid.SetColumn(body, 1);
        body.Children.Add(header);
        body.Children.Add(detail);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            }
        };
        grid.Children.Add(spine);
        grid.Children.Add(body);

        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 10),
            Child = grid
        };
        card.Classes.Add("item");
        return card;
    }

    private static Control BuildHeroChip()
    {
        var icon = new MaterialIcon
        {
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        row.Children.Add(icon);
        row.Children.Add(text);

        var chip = new Border { Child = row };
        chip.Classes.Add("heroChip");
        return chip;
    }
}
}
