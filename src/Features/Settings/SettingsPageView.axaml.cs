/*
 * Builds two RadioButton control themes in code, a compact chip and a larger tile, each with its
 * own template factory. Each theme sets resting property values, then adds nested styles for the
 * pointer-over, checked and keyboard-focus states that swap brushes looked up by resource key. The
 * template methods return a Border wrapping a ContentPresenter, and bind their visuals to the
 * button's own properties so that the state styles show on screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Settings;

public partial class SettingsPageView : UserControl
{
    /// <summary>
    /// At rest the chip has a transparent background and border, so only its foreground marks it
    /// until it is hovered or checked.
    /// </summary>
    private static ControlTheme CreateChipRadioTheme()
    {
        var theme = new ControlTheme(typeof(RadioButton));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        // The brush is looked up by key in the resources visible to the button and follows later
        // changes to that resource.
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DimBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent));
        theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6)));
        theme.Setters.Add(new Setter(Layoutable.MinWidthProperty, 52d));
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        theme.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        // The factory runs once for each RadioButton that applies the template, so every button
        // gets its own Border and presenter.
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<RadioButton>(BuildChipTemplate)));

        // Nesting() targets the button the theme is applied to, and the pseudo-class is set while
        // the pointer is over it.
        var pointerOver = new Style(x => x.Nesting().Class(":pointerover"));
        pointerOver.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("BrightBrush")));
        pointerOver.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("EdgeSoftBrush")));
        theme.Children.Add(pointerOver);

        // Child styles are added in order, and for the same property a later matching style wins
        // over an earlier one, so a checked chip under the pointer shows the teal brushes rather
        // than the hover ones, and keyboard focus then overrides the checked border.
        var isChecked = new Style(x => x.Nesting().Class(":checked"));
        isChecked.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("TealTintBrush")));
        isChecked.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("TealBrush")));
        isChecked.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TealBrightBrush")));
        theme.Children.Add(isChecked);

        var focusVisible = new Style(x => x.Nesting().Class(":focus-visible"));
        focusVisible.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("TealBrightBrush")));
        theme.Children.Add(focusVisible);

        return theme;
    }

    /// <summary>
    /// Background, border brush and padding come from the button through template bindings, so the
    /// theme's setters drive the look. The one-unit border is always laid out, even while its brush
    /// is transparent, so checking a chip does not shift its size.
    /// </summary>
    private static Control BuildChipTemplate(RadioButton owner, INameScope scope)
    {
        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
            [!Layoutable.HorizontalAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var chip = new Border
        {
            Name = "PART_Chip",
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            [!Decorator.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
            Child = presenter,
        };

        // The names registered here must match each element's Name, because template parts are
        // looked up by these names within the template's name scope.
        scope.Register("PART_Chip", chip);
        scope.Register("PART_ContentPresenter", presenter);
        return chip;
    }

    /// <summary>
    /// Unlike the chip, a tile shows its background and border at rest, and only the border brush
    /// changes with state.
    /// </summary>
    private static ControlTheme CreateTileRadioTheme()
    {
        var theme = new ControlTheme(typeof(RadioButton));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Canvas2Brush")));
        theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("EdgeSoftBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 10, 10, 12)));
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        // The tile and its content both stretch, so each tile fills the width its container gives
        // it.
        theme.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        theme.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<RadioButton>(BuildTileTemplate)));

        var pointerOver = new Style(x => x.Nesting().Class(":pointerover"));
        pointerOver.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("EdgeBrush")));
        theme.Children.Add(pointerOver);

        var isChecked = new Style(x => x.Nesting().Class(":checked"));
        isChecked.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("TealBrush")));
        theme.Children.Add(isChecked);

        var focusVisible = new Style(x => x.Nesting().Class(":focus-visible"));
        focusVisible.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("TealBrightBrush")));
        theme.Children.Add(focusVisible);

        return theme;
    }

    /// <summary>
    /// This has the same structure as the chip template, but the presenter keeps its default
    /// vertical alignment instead of being centred.
    /// </summary>
    private static Control BuildTileTemplate(RadioButton owner, INameScope scope)
    {
        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
            [!Layoutable.HorizontalAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty),
        };

        // The two-unit border always has a brush, so hover, check and focus only recolour it and
        // the tile keeps the same size.
        var tile = new Border
        {
            Name = "PART_Tile",
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(14),
            [!Decorator.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
            Child = presenter,
        };

        scope.Register("PART_Tile", tile);
        scope.Register("PART_ContentPresenter", presenter);
        return tile;
    }
}
