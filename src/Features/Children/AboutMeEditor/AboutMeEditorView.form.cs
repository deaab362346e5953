using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor;

/// <summary>The editor's styles, the brand option and the form of one child (an <see cref="AboutMeForm"/>).</summary>
public partial class AboutMeEditorView
{
    private static Styles CreateStyles() => new()
    {
        // The roster row's needs marker: the pill; the compact icon stays hidden.
        Rule(x => x.OfType<Panel>().Class("compact-only"), (Visual.IsVisibleProperty, false)),
        Rule(x => x.OfType<Border>().Class("selbar"), (Visual.IsVisibleProperty, false)),
        Rule(x => x.OfType<Border>().Class("avatar"), (Layoutable.WidthProperty, 34d), (Layoutable.HeightProperty, 34d)),
        Rule(x => x.OfType<Border>().Class("avatar").Child().OfType<TextBlock>(),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center), (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
        Rule(x => x.OfType<Border>().Class("badge-dot"), (Layoutable.WidthProperty, 9d), (Layoutable.HeightProperty, 9d),
            (Border.CornerRadiusProperty, new CornerRadius(5)), (Border.BackgroundProperty, Brushes.Orange),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right), (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top)),
        Rule(x => x.OfType<TextBlock>().Class("rowname"), (TextBlock.FontWeightProperty, FontWeight.SemiBold)),
        Rule(x => x.OfType<TextBlock>().Class("rowmeta"), (TextBlock.FontSizeProperty, 12d), (Visual.OpacityProperty, 0.7)),
        Rule(x => x.OfType<TextBlock>().Class("off"), (Visual.OpacityProperty, 0.6)),
        Rule(x => x.OfType<TextBlock>().Class("count"), (Layoutable.MarginProperty, new Thickness(4, 0, 0, 0))),
    };

    private static Style Rule(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (p, v) in setters) style.Setters.Add(new Setter(p, v));
        return style;
    }

    private static Control BuildBrandOptionItem() => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") };

    /// <summary>One child's notes, emergency contact and birthday, with save, discard and next.</summary>
    private static Control BuildFormContent()
    {
        var fields = new StackPanel
        {
            Spacing = 14,
            [!Visual.IsVisibleProperty] = new Binding("ShowFields"),
            [!InputElement.IsEnabledProperty] = new Binding("IsEditable"),
            Children =
            {
                Field("about-me-editor.field.allergies", "Allergies", true),
                Field("about-me-editor.field.medication", "Medication", true),
                Field("about-me-editor.field.diagnosis", "Diagnosis", true),
                Field("about-me-editor.field.likes", "Likes", true),
                Field("about-me-editor.field.dislikes", "DislikesTriggers", true),
                Field("about-me-editor.field.emergency_name", "EmergencyName", false),
                Field("about-me-editor.field.emergency_phone", "EmergencyPhone", false),
                Problem("PhoneProblem", "HasPhoneProblem"),
                Label("about-me-editor.field.birthday"),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children = { Picker("DayOptions", "SelectedDay", 90), Picker("MonthOptions", "SelectedMonth", 160) },
                },
                Problem("BirthdayProblem", "HasBirthdayProblem"),
            },
        };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            [!Visual.IsVisibleProperty] = new Binding("ShowFields"),
            Children =
            {
                Localized(new Button { Classes = { "primary" }, [!Button.CommandProperty] = new Binding("SaveCommand") },
                    ContentControl.ContentProperty, "about-me-editor.action.save"),
                Localized(new Button
                {
                    Classes = { "secondary" },
                    [!Button.CommandProperty] = new Binding("DiscardCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("IsDirty"),
                }, ContentControl.ContentProperty, "about-me-editor.action.discard"),
                new Button
                {
                    Classes = { "secondary" },
                    [!Button.CommandProperty] = Page("SaveAndNextCommand"),
                    [!ContentControl.ContentProperty] = Page("NextLabel"),
                    [!InputElement.IsEnabledProperty] = Page("CanNext"),
                    [!Visual.IsVisibleProperty] = Page("ShowSaveAndNext"),
                },
                Localized(new Button
                {
                    Classes = { "link" },
                    [!Button.CommandProperty] = Page("OpenRecordCommand"),
                    [!Visual.IsVisibleProperty] = Page("CanOpenRecord"),
                }, ContentControl.ContentProperty, "about-me-editor.action.open_record"),
                new TextBlock
                {
                    Classes = { "caption" },
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.TextProperty] = new Binding("StatusText"),
                    [!Visual.IsVisibleProperty] = new Binding("HasStatus"),
                },
            },
        };

        return new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(24, 22, 24, 24),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Classes = { "h2" }, [!TextBlock.TextProperty] = new Binding("Name") },
                    Localized(new TextBlock { Classes = { "caption" }, [!Visual.IsVisibleProperty] = new Binding("RestoredDraft") },
                        TextBlock.TextProperty, "about-me-editor.form.restored"),
                    Localized(new TextBlock { Classes = { "caption" }, [!Visual.IsVisibleProperty] = new Binding("ShowSkeleton") },
                        TextBlock.TextProperty, "common.loading"),
                    new StackPanel
                    {
                        Spacing = 8,
                        [!Visual.IsVisibleProperty] = new Binding("HasLoadError"),
                        Children =
                        {
                            new TextBlock { Classes = { "body", "err" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("LoadError") },
                            Localized(new Button { Classes = { "secondary" }, [!Button.CommandProperty] = new Binding("RetryCommand") },
                                ContentControl.ContentProperty, "common.retry"),
                        },
                    },
                    fields,
                    Problem("SaveError", "HasSaveError"),
                    actions,
                },
            },
        };
    }

    /// <summary>A binding to the page's view model, above the form's.</summary>
    private static Binding Page(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(AboutMeEditorView) },
    };

    private static TextBlock Label(string key) => Localized(new TextBlock { Classes = { "label" } }, TextBlock.TextProperty, key);

    private static Control Field(string key, string path, bool multiline) => new StackPanel
    {
        Spacing = 6,
        Children =
        {
            Label(key),
            new TextBox
            {
                AcceptsReturn = multiline,
                TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MinHeight = multiline ? 64 : 0,
                [!TextBox.TextProperty] = new Binding(path) { Mode = BindingMode.TwoWay },
            },
        },
    };

    private static ComboBox Picker(string options, string selected, double width) => new()
    {
        Width = width,
        DisplayMemberBinding = new Binding("Label"),
        [!ItemsControl.ItemsSourceProperty] = new Binding(options),
        [!SelectingItemsControl.SelectedItemProperty] = new Binding(selected) { Mode = BindingMode.TwoWay },
    };

    private static TextBlock Problem(string path, string visible) => new()
    {
        Classes = { "body", "err" },
        TextWrapping = TextWrapping.Wrap,
        [!TextBlock.TextProperty] = new Binding(path),
        [!Visual.IsVisibleProperty] = new Binding(visible),
    };
}
