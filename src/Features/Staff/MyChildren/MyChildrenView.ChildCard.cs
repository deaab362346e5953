/*
 * Builds, in code, the clickable card for one child in the staff list, with every binding resolved
 * against the card's data context. The Button runs the bound Open command and carries tooltip and
 * automation name. Inside, a two-column, two-row grid holds an avatar that switches between
 * initials and photo, the name with a location row or a localized fallback, and a row of pills
 * spanning both columns. SetLocalizedText turns a resource key into text through TExtension, using
 * the caller's service provider.
 */
namespace ZalvoVo.Desktop.Features.Staff.MyChildren;

using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

/// <summary>My children list (hero + grid).</summary>
public partial class MyChildrenView : UserControl
{
    /// <summary>Builds the card shown for one child.</summary>
    internal static Control BuildChildCard(IServiceProvider services)
    {
        var card = new Button();
        card.Classes.Add("childcard");
        card.Bind(Button.CommandProperty, new Binding("Open"));
        // A Binding with no path binds to the data context itself, so the Open command receives
        // the whole child item as its parameter.
        card.Bind(Button.CommandParameterProperty, new Binding());
        card.Bind(ToolTip.TipProperty, new Binding("OpenTip"));
        card.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        var frame = new Border();
        frame.Classes.Add("kidcard");
        card.Content = frame;

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,*"),
        };
        frame.Child = layout;

        // Avatar: initials, or the photo when there is one.
        var avatar = new Border { VerticalAlignment = VerticalAlignment.Top };
        avatar.Classes.Add("avatar");
        layout.Children.Add(avatar);

        var avatarContent = new Panel();
        avatar.Child = avatarContent;

        var initials = new TextBlock();
        initials.Classes.Add("initials");
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        // The leading "!" negates HasPhoto, so initials show only while the photo is hidden and
        // the two never appear together.
        initials.Bind(Visual.IsVisibleProperty, new Binding("!HasPhoto"));
        avatarContent.Children.Add(initials);

        // UniformToFill fills the avatar area and crops any overflow instead of leaving empty
        // bands.
        var photo = new Image { Stretch = Stretch.UniformToFill };
        photo.Bind(Image.SourceProperty, new Binding("Photo"));
        photo.Bind(Visual.IsVisibleProperty, new Binding("HasPhoto"));
        avatarContent.Children.Add(photo);

        // Name and location.
        var info = new StackPanel
        {
            Margin = new Thickness(12, 2, 0, 0),
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 1 is the star column, so the text takes the width left over after the Auto-sized
        // avatar in column 0.
        Grid.SetColumn(info, 1);
        layout.Children.Add(info);

        var name = new TextBlock();
        name.Classes.Add("kidname");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        info.Children.Add(name);

        var locationRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        locationRow.Bind(Visual.IsVisibleProperty, new Binding("HasLocation"));
        info.Children.Add(locationRow);

        var locationIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.MapMarkerOutline,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A dynamic resource reference keeps the icon brush in step if the FaintBrush resource
        // changes at runtime.
        locationIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));
        locationRow.Children.Add(locationIcon);

        var location = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        location.Classes.Add("caption");
        location.Bind(TextBlock.TextProperty, new Binding("Location"));
        locationRow.Children.Add(location);

        // This fallback is added to info rather than locationRow, so it stays visible while the
        // whole location row is hidden by HasLocation being false.
        var noLocation = new TextBlock();
        noLocation.Classes.Add("caption");
        SetLocalizedText(noLocation, "staff-my-children.card.no_location", services);
        noLocation.Bind(Visual.IsVisibleProperty, new Binding("!HasLocation"));
        info.Children.Add(noLocation);

        // Pills: status, allergy, medication.
        var pills = new WrapPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        pills.Classes.Add("pills");
        // Row 1 with a span of 2 lets the pills run under the avatar as well as under the text.
        Grid.SetRow(pills, 1);
        Grid.SetColumnSpan(pills, 2);
        layout.Children.Add(pills);

        var statusPill = new Border();
        statusPill.Classes.Add("pill");
        // Each class is added only while its own flag is true; the flags are bound independently
        // of one another.
        statusPill.BindClass("ok", new Binding("IsOk"), null);
        statusPill.BindClass("warn", new Binding("IsWarn"), null);
        statusPill.BindClass("err", new Binding("IsErr"), null);
        statusPill.BindClass("teal", new Binding("IsTeal"), null);
        statusPill.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
        statusPill.Bind(ToolTip.TipProperty, new Binding("StatusTip"));
        pills.Children.Add(statusPill);

        var statusText = new TextBlock();
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusPill.Child = statusText;

        var allergyPill = new Border();
        allergyPill.Classes.Add("pill");
        // Allergy and medication pills use fixed colour classes; only their visibility and tooltip
        // come from the data.
        allergyPill.Classes.Add("err");
        allergyPill.Bind(Visual.IsVisibleProperty, new Binding("HasAllergies"));
        allergyPill.Bind(ToolTip.TipProperty, new Binding("AllergyTip"));
        pills.Children.Add(allergyPill);

        var allergyText = new TextBlock();
        SetLocalizedText(allergyText, "staff-my-children.pill.allergy", services);
        allergyPill.Child = allergyText;

        var medicationPill = new Border();
        medicationPill.Classes.Add("pill");
        medicationPill.Classes.Add("warn");
        medicationPill.Bind(Visual.IsVisibleProperty, new Binding("HasMedication"));
        medicationPill.Bind(ToolTip.TipProperty, new Binding("MedicationTip"));
        pills.Children.Add(medicationPill);

        var medicationText = new TextBlock();
        SetLocalizedText(medicationText, "staff-my-children.pill.medication", services);
        medicationPill.Child = medicationText;

        return card;
    }

    private static void SetLocalizedText(TextBlock block, string key, IServiceProvider services)
    {
        // ProvideValue may return a binding, which keeps the text live, or a plain value, which is
        // set once.
        object value = new TExtension(key).ProvideValue(services);
        if (value is IBinding binding)
        {
            block.Bind(TextBlock.TextProperty, binding);
        }
        else
        {
            // A null value leaves Text null rather than throwing.
            block.Text = value?.ToString();
        }
    }
}
