namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor {
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Material.Icons;
    using Material.Icons.Avalonia;
    
    /// <summary>
    /// AboutMeEditorView
    /// </summary>
    public partial class AboutMeEditorView : UserControl {
        
        /// <summary>
        /// Returns a new panel on each call, so each caller gets its own controls to place.
        /// </summary>
        private static Control BuildCopyrightRow() {
            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Horizontal;
            stackPanel.Spacing = 8D;
            MaterialIcon materialIcon = new MaterialIcon();
            stackPanel.Children.Add(materialIcon);
            materialIcon.Kind = MaterialIconKind.Copyright;
            materialIcon.Width = 16D;
            materialIcon.Height = 16D;
            // A dynamic resource lookup re-applies the brush whenever the FaintBrush resource
            // changes, such as on a theme switch.
            materialIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));
            TextBlock textBlock = new TextBlock();
            stackPanel.Children.Add(textBlock);
            textBlock.Bind(TextBlock.TextProperty, new Binding("Copyright"));
            // The text stays on one line and ends in an ellipsis when the row is too narrow.
            textBlock.TextWrapping = TextWrapping.NoWrap;
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            return stackPanel;
        }
    }
}
