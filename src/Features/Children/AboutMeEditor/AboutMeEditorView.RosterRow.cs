/*
 * Builds one roster row in code, with its visuals bound by name to the row's data context:
 * initials, name, place, unsaved state and status flags. Style classes set the looks, and
 * SetLocalized fills in text looked up by key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor;

public partial class AboutMeEditorView : UserControl
{
    // Roster row: avatar with initials and unsaved dot, name and meta line,
    // then the status marker (needs attention, ready or inactive).
    private static Control BuildRosterRow()
    {
        // Three columns: the avatar is sized to its content, the name and meta text take the
        // remaining width, and the status marker is sized to its content.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        row.Bind(ToolTip.TipProperty, new Binding("StatusTip"));

        // No column is set, so the selection bar sits in column 0 under the avatar.
        var selectionBar = new Border();
        selectionBar.Classes.Add("selbar");
        row.Children.Add(selectionBar);

        // A Panel stacks its children on top of each other, so the unsaved dot is drawn over the
        // avatar rather than beside it.
        var avatarHost = new Panel { Width = 34, Height = 34 };

        var avatar = new Border();
        avatar.Classes.Add("avatar");
        // The "off" class is on only while IsInactive is true, which lets styles dim an inactive
        // child's avatar.
        avatar.BindClass("off", new Binding("IsInactive"), null);
        var initials = new TextBlock();
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        avatar.Child = initials;
        avatarHost.Children.Add(avatar);

        var unsavedDot = new Border();
        unsavedDot.Classes.Add("badge-dot");
        unsavedDot.Bind(Visual.IsVisibleProperty, new Binding("HasUnsaved"));
        SetLocalized(unsavedDot, ToolTip.TipProperty, "about-me-editor.row.unsaved_tip");
        avatarHost.Children.Add(unsavedDot);

        row.Children.Add(avatarHost);

        var texts = new StackPanel
        {
            Margin = new Thickness(11, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1,
        };
        Grid.SetColumn(texts, 1);

        var name = new TextBlock();
        name.Classes.Add("rowname");
        name.BindClass("off", new Binding("IsInactive"), null);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(name);

        var meta = new TextBlock();
        meta.Classes.Add("rowmeta");
        meta.Bind(TextBlock.TextProperty, new Binding("Place"));
        // When HasPlace is false the meta line is hidden, so it does not leave an empty line under
        // the name.
        meta.Bind(Visual.IsVisibleProperty, new Binding("HasPlace"));
        texts.Children.Add(meta);

        row.Children.Add(texts);

        // All status markers overlap in the same spot, and each one's own bound flag decides
        // whether it shows.
        var status = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(status, 2);

        // The needs-attention state appears twice, as a text pill here and as an icon in the
        // compact-only panel, with both bound to NeedsDetails. The wide-only and compact-only
        // classes let styles choose which layout shows.
        var wideOnly = new Panel();
        wideOnly.Classes.Add("wide-only");
        var needsPill = new Border();
        needsPill.Classes.Add("pill");
        needsPill.Classes.Add("fixed");
        needsPill.Classes.Add("warn");
        needsPill.Bind(Visual.IsVisibleProperty, new Binding("NeedsDetails"));
        var needsText = new TextBlock();
        SetLocalized(needsText, TextBlock.TextProperty, "about-me-editor.row.needs");
        needsPill.Child = needsText;
        wideOnly.Children.Add(needsPill);
        status.Children.Add(wideOnly);

        var compactOnly = new Panel();
        compactOnly.Classes.Add("compact-only");
        var needsIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.AlertCircle,
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 4, 0),
        };
        // A dynamic resource lets the brush follow changes to the WarnBrush resource, such as a
        // theme switch.
        needsIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("WarnBrush"));
        needsIcon.Bind(Visual.IsVisibleProperty, new Binding("NeedsDetails"));
        compactOnly.Children.Add(needsIcon);
        status.Children.Add(compactOnly);

        var readyIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.CheckCircle,
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 4, 0),
        };
        readyIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("OkBrush"));
        readyIcon.Bind(Visual.IsVisibleProperty, new Binding("IsRecorded"));
        status.Children.Add(readyIcon);

        var inactivePill = new Border();
        inactivePill.Classes.Add("pill");
        inactivePill.Classes.Add("fixed");
        inactivePill.Classes.Add("neutral");
        inactivePill.Bind(Visual.IsVisibleProperty, new Binding("IsInactive"));
        var inactiveText = new TextBlock();
        SetLocalized(inactiveText, TextBlock.TextProperty, "about-me-editor.row.inactive");
        inactivePill.Child = inactiveText;
        status.Children.Add(inactivePill);

        row.Children.Add(status);

        return row;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue gets a null service provider, so TExtension has to work without one. If it
        // returns a binding, that binding is attached so the text can update later. Otherwise the
        // value is set once as a fixed value.
        object value = new TExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
