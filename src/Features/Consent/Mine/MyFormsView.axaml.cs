/*
 * Builds each entry of the FormsList list in code and installs it as that list's item template.
 * The constructor loads the component. It then wraps BuildFormItem in a data template typed for
 * MyFormItem, so every item shown gets a new control tree whose bindings read that item. The tree
 * has a selection bar beside a content grid. The content grid holds three rows: the title with a
 * status pill, an optional child line, and an icon with a time caption. Looks come from style
 * classes, some fixed and some switched on and off by bound flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Consent.Mine
{
    public partial class MyFormsView : UserControl
    {
        public MyFormsView()
        {
            InitializeComponent();
            // FormsList is used only after InitializeComponent has run. Both template arguments
            // are ignored, so every item gets a freshly built tree.
            FormsList.ItemTemplate = new FuncDataTemplate<MyFormItem>((_, _) => BuildFormItem());
        }

        /// <summary>
        /// Builds one list item in code. Every binding reads a property of the item's DataContext,
        /// so that object must expose Title, StateLabel, PillTeal, PillOk, PillErr, ChildLine,
        /// HasChild, WhenIcon and WhenLine.
        /// </summary>
        internal static Control BuildFormItem()
        {
            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                },
            };
            // Each tree gets its own name scope, so the name "WhenText" is registered once per
            // item. Names then never clash across list entries, and the ElementName binding below
            // finds this item's caption.
            var nameScope = new NameScope();
            NameScope.SetNameScope(root, nameScope);

            var selectionBar = new Border();
            root.Children.Add(selectionBar);
            selectionBar.Classes.Add("selbar");

            var content = new Grid();
            root.Children.Add(content);
            Grid.SetColumn(content, 1);
            content.Margin = new Thickness(13, 12, 14, 12);
            content.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            };
            content.RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            };

            var title = new TextBlock();
            content.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;
            title.FontSize = 14;
            title.MaxLines = 2;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            // Top alignment keeps the pill level with the first line of the title when the title
            // is taller than the pill.
            title.VerticalAlignment = VerticalAlignment.Top;

            var pill = new Border();
            content.Children.Add(pill);
            Grid.SetColumn(pill, 1);
            pill.Margin = new Thickness(10, 0, 0, 0);
            pill.VerticalAlignment = VerticalAlignment.Top;
            pill.Classes.Add("pill");
            // Each flag adds or removes its own class. The pill's style therefore follows
            // whichever of PillTeal, PillOk and PillErr are true.
            pill.BindClass("teal", new Binding("PillTeal"), null);
            pill.BindClass("ok", new Binding("PillOk"), null);
            pill.BindClass("err", new Binding("PillErr"), null);

            var status = new TextBlock();
            pill.Child = status;
            status.Bind(TextBlock.TextProperty, new Binding("StateLabel"));

            var childLine = new TextBlock();
            content.Children.Add(childLine);
            Grid.SetRow(childLine, 1);
            Grid.SetColumnSpan(childLine, 2);
            childLine.Classes.Add("accent");
            childLine.FontSize = 12;
            childLine.FontWeight = FontWeight.SemiBold;
            childLine.Margin = new Thickness(0, 3, 0, 0);
            childLine.Bind(TextBlock.TextProperty, new Binding("ChildLine"));
            // When HasChild is false the line is hidden, and the Auto-height row 1 it sits in
            // takes no space.
            childLine.Bind(Visual.IsVisibleProperty, new Binding("HasChild"));
            childLine.TextTrimming = TextTrimming.CharacterEllipsis;
            childLine.TextWrapping = TextWrapping.NoWrap;

            var whenRow = new StackPanel();
            content.Children.Add(whenRow);
            Grid.SetRow(whenRow, 2);
            Grid.SetColumnSpan(whenRow, 2);
            whenRow.Orientation = Orientation.Horizontal;
            whenRow.Spacing = 6;
            whenRow.Margin = new Thickness(0, 7, 0, 0);

            var whenIcon = new MaterialIcon();
            whenRow.Children.Add(whenIcon);
            whenIcon.Bind(MaterialIcon.KindProperty, new Binding("WhenIcon"));
            whenIcon.Width = 14;
            whenIcon.Height = 14;
            whenIcon.VerticalAlignment = VerticalAlignment.Center;
            // The icon copies its Foreground from the caption, so a colour change on the caption
            // also recolours the icon. The name scope is passed in directly and held weakly,
            // because this tree has no name scope of its own from markup. The binding resolves
            // "WhenText" through that scope.
            whenIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("Foreground") { ElementName = "WhenText", NameScope = new WeakReference<INameScope?>(nameScope) });

            var whenText = new TextBlock();
            whenRow.Children.Add(whenText);
            whenText.Name = "WhenText";
            nameScope.Register("WhenText", whenText);
            whenText.Classes.Add("caption");
            // The caption gets the error class on the same PillErr flag that gives the pill its
            // err class.
            whenText.BindClass("error", new Binding("PillErr"), null);
            whenText.VerticalAlignment = VerticalAlignment.Center;
            whenText.Bind(TextBlock.TextProperty, new Binding("WhenLine"));
            whenText.TextWrapping = TextWrapping.NoWrap;
            whenText.TextTrimming = TextTrimming.CharacterEllipsis;

            // The bindings have no source until the list sets this root's DataContext to the item.
            return root;
        }
    }
}
