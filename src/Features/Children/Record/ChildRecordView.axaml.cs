/*
 * Builds the child record screen in code once the markup has supplied its styles and templates.
 * The constructor creates a root service provider, and Populate passes it to every builder method;
 * each builder returns one panel whose visibility is bound to a view-model flag. The error banner,
 * locked card, not-found card, loading placeholder, record card, section columns and
 * empty-sections card are all stacked in one column, so the view model decides which of them show.
 * Small helpers apply localized text, dynamic resources and item templates so the builders can
 * nest them inside object initializers. The edit dialog is layered over the scrolling column.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Children.Record;

public partial class ChildRecordView : UserControl
{
    public ChildRecordView()
    {
        // The markup holds the styles and the "SlotCard" template; the screen itself is built in code.
        InitializeComponent();
        // Populate runs after InitializeComponent, so the Content it assigns replaces any content
        // the loaded markup set. The root provider created here is the one every localized value
        // and every item or panel template is resolved against.
        Populate(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), this);
    }

    /// <summary>
    /// Builds the whole tree in a fixed order: gestures, then the outer layout, then the stacked
    /// state panels, then the name scope. The services argument is threaded into every builder
    /// because Localized and the template helpers need it.
    /// </summary>
    private static void Populate(IServiceProvider services, ChildRecordView view)
    {
        // These gestures bind against the view's DataContext (a key binding has none of its own, so
        // the view is the binding's source). F5 and Ctrl+R both run RetryCommand,
        // the same command as the banner's retry and the locked card's unlock button.
        view.KeyBindings.Add(new KeyBinding { Gesture = KeyGesture.Parse("Ctrl+E"), [!KeyBinding.CommandProperty] = new Binding("DataContext.EditCommand") { Source = view } });
        // Because the source is the view itself, each path has to start at DataContext. When the
        // DataContext is replaced, the binding follows the new view model without being rebuilt.
        view.KeyBindings.Add(new KeyBinding { Gesture = KeyGesture.Parse("F5"), [!KeyBinding.CommandProperty] = new Binding("DataContext.RetryCommand") { Source = view } });
        view.KeyBindings.Add(new KeyBinding { Gesture = KeyGesture.Parse("Ctrl+R"), [!KeyBinding.CommandProperty] = new Binding("DataContext.RetryCommand") { Source = view } });

        // Holds the state panels top to bottom, 16 apart; the order of the Add calls below is
        // their on-screen order.
        var content = new StackPanel { Spacing = 16 };
        var cappedWidth = new CappedWidth { Margin = new Thickness(0, 4, 14, 12), Child = content };
        // The cap is a dynamic resource, so changing ContentMaxWidth in the resources updates the
        // width without rebuilding the tree.
        WithResource(cappedWidth, CappedWidth.CapProperty, "ContentMaxWidth");
        // The edit dialog lies over the record while the view model has an editor open.
        view.Content = new Panel { Children = { new ScrollViewer { Content = cappedWidth }, EditorOverlay() } };

        // Each panel has its own visibility flag, so more than one can show at once; for example,
        // the error banner can sit above the locked card. Adding the banner first keeps it at the
        // top in every case.
        content.Children.Add(ErrorBanner(services));
        content.Children.Add(LockedCard(services));
        content.Children.Add(NotFoundCard(services));
        content.Children.Add(LoadingPlaceholder(services));
        content.Children.Add(RecordCard(services));
        content.Children.Add(SectionColumns(services));
        content.Children.Add(NoSectionsCard(services));

        // A new scope is attached to the view and completed at once. None of the controls built
        // above set a Name, so nothing is registered in it.
        var nameScope = new NameScope();
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The overlay is the second child of the outer Panel, so it is drawn over the ScrollViewer and
    /// fills the same area. While IsEditing is false it is hidden and takes no input. While true,
    /// its ScrimBrush background covers the record and the centered dialog shows whatever the
    /// Editor property holds, presented through the data templates in scope.
    /// </summary>
    private static Control EditorOverlay()
    {
        var dialog = new Border
        {
            Classes = { "card" },
            MaxWidth = 760,
            Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new ContentControl { [!ContentControl.ContentProperty] = new Binding("Editor") }
        };
        // Grid derives from Panel, so the Panel background property is used to paint the scrim
        // behind the dialog.
        return WithResource(new Grid
        {
            [!Visual.IsVisibleProperty] = new Binding("IsEditing"),
            Children = { dialog }
        }, Panel.BackgroundProperty, "ScrimBrush");
    }

    /// <summary>
    /// Lays out an icon, the message and a retry button in three columns (Auto, *, Auto), so the
    /// message takes the spare width and may wrap between them.
    /// </summary>
    private static Control ErrorBanner(IServiceProvider services)
    {
        var icon = WithResource(new MaterialIcon
        {
            Kind = MaterialIconKind.AlertCircleOutline,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        }, TemplatedControl.ForegroundProperty, "ErrBrush");

        var message = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "body" },
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Error")
        };

        var retry = Localized(new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "secondary" },
            [!Button.CommandProperty] = new Binding("RetryCommand")
        }, ContentControl.ContentProperty, "common.retry", services);

        // The banner shows whenever Error is not null. An empty string still counts as an error
        // and shows the banner with no message text.
        return new Border
        {
            Classes = { "banner", "err" },
            [!Visual.IsVisibleProperty] = new Binding("Error") { Converter = ObjectConverters.IsNotNull },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { icon, message, retry }
            }
        };
    }

    /// <summary>
    /// Shown while IsLockedOut is true. Unlock runs RetryCommand, the same command the retry button
    /// and the F5 and Ctrl+R gestures use, and Back runs BackCommand. The card is left-aligned and
    /// its width is capped by the FormMaxWidth resource.
    /// </summary>
    private static Control LockedCard(IServiceProvider services)
    {
        var badge = new Border
        {
            Classes = { "badge", "teal" },
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(14),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new MaterialIcon { Kind = MaterialIconKind.ShieldLockOutline, Width = 24, Height = 24 }
        };

        var title = Localized(new TextBlock { Classes = { "h3" }, Margin = new Thickness(0, 8, 0, 0) },
            TextBlock.TextProperty, "child-record.locked.title", services);
        var body = Localized(new TextBlock { Classes = { "body", "muted" } },
            TextBlock.TextProperty, "child-record.locked.body", services);

        // The content is an icon next to a localized TextBlock, so the localized value is applied
        // to the inner text rather than to the button's Content.
        var unlock = new Button
        {
            Classes = { "primary" },
            [!Button.CommandProperty] = new Binding("RetryCommand"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.Refresh, Width = 16, Height = 16 },
                    Localized(new TextBlock(), TextBlock.TextProperty, "child-record.locked.unlock", services)
                }
            }
        };

        var back = Localized(new Button
        {
            Classes = { "secondary" },
            [!Button.CommandProperty] = new Binding("BackCommand")
        }, ContentControl.ContentProperty, "common.back", services);

        var card = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(32),
            [!Visual.IsVisibleProperty] = new Binding("IsLockedOut"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    badge,
                    title,
                    body,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Margin = new Thickness(0, 10, 0, 0),
                        Children = { unlock, back }
                    }
                }
            }
        };
        // WithResource returns the same card, so the cap is attached and the card is returned in
        // one step.
        return WithResource(card, Layoutable.MaxWidthProperty, "FormMaxWidth");
    }

    /// <summary>
    /// The title comes from a fixed localization key, while the body text is bound to
    /// NotFoundMessage, so the view model supplies the specific explanation. Back runs the same
    /// BackCommand as the locked card.
    /// </summary>
    private static Control NotFoundCard(IServiceProvider services)
    {
        var icon = WithResource(new MaterialIcon
        {
            Kind = MaterialIconKind.FileSearchOutline,
            Width = 40,
            Height = 40,
            HorizontalAlignment = HorizontalAlignment.Left
        }, TemplatedControl.ForegroundProperty, "FaintBrush");

        var title = Localized(new TextBlock { Classes = { "h3" }, Margin = new Thickness(0, 8, 0, 0) },
            TextBlock.TextProperty, "child-record.not_found.title", services);

        var body = new TextBlock
        {
            Classes = { "body", "muted" },
            [!TextBlock.TextProperty] = new Binding("NotFoundMessage")
        };

        var back = Localized(new Button
        {
            Classes = { "secondary" },
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            [!Button.CommandProperty] = new Binding("BackCommand")
        }, ContentControl.ContentProperty, "common.back", services);

        var card = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(32),
            [!Visual.IsVisibleProperty] = new Binding("IsNotFound"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new StackPanel { Spacing = 8, Children = { icon, title, body, back } }
        };
        return WithResource(card, Layoutable.MaxWidthProperty, "FormMaxWidth");
    }

    private static Control LoadingPlaceholder(IServiceProvider services)
    {
        var header = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(24),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children =
                {
                    new Border
                    {
                        // A corner radius of 52 is half of the 104 width and height, which turns
                        // the square border into a circle.
                        Classes = { "skel" },
                        Width = 104,
                        Height = 104,
                        CornerRadius = new CornerRadius(52),
                        VerticalAlignment = VerticalAlignment.Top
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(24, 6, 0, 0),
                        Spacing = 14,
                        Children =
                        {
                            new StackPanel
                            {
                                // Each pill is 24 high with a corner radius of 12, exactly half
                                // its height, so both ends are fully rounded.
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new Border { Classes = { "skel" }, Width = 70, Height = 24, CornerRadius = new CornerRadius(12) },
                                    new Border { Classes = { "skel" }, Width = 150, Height = 24, CornerRadius = new CornerRadius(12) },
                                    new Border { Classes = { "skel" }, Width = 110, Height = 24, CornerRadius = new CornerRadius(12) }
                                }
                            },
                            new Border { Classes = { "skel" }, Width = 320, Height = 38, HorizontalAlignment = HorizontalAlignment.Left },
                            new Border { Classes = { "skel" }, Height = 12, Opacity = 0.7 },
                            new Border { Classes = { "skel" }, Height = 12, Width = 260, HorizontalAlignment = HorizontalAlignment.Left, Opacity = 0.5 }
                        }
                    }
                }
            }
        };

        // The fixed height of 180 keeps this card the same size however many lines it holds. The
        // lines' opacity falls from 0.8 to 0.4 down the card.
        var body = new Border
        {
            Classes = { "card" },
            Height = 180,
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new Border { Classes = { "skel" }, Width = 140, Height = 12, HorizontalAlignment = HorizontalAlignment.Left },
                    new Border { Classes = { "skel" }, Height = 12, Opacity = 0.8 },
                    new Border { Classes = { "skel" }, Height = 12, Opacity = 0.6 },
                    new Border { Classes = { "skel" }, Height = 12, Opacity = 0.4 }
                }
            }
        };

        var caption = Localized(new TextBlock { Classes = { "caption" } },
            TextBlock.TextProperty, "common.loading", services);

        return new StackPanel
        {
            Spacing = 16,
            [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
            Children = { header, body, caption }
        };
    }

    /// <summary>
    /// Arranges the record in a two-by-two grid. The photo column sits at column 0, row 0; the
    /// summary at column 1, row 0; and the facts grid at row 1, spanning both columns. Each builder
    /// sets its own attached Grid properties, so the order of the children here does not matter.
    /// The whole card shows only when HasRecord is true.
    /// </summary>
    private static Control RecordCard(IServiceProvider services)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children =
            {
                PhotoColumn(services),
                SummaryColumn(services),
                FactsGrid(services)
            }
        };

        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(24),
            [!Visual.IsVisibleProperty] = new Binding("HasRecord"),
            Child = grid
        };
    }

    /// <summary>
    /// Builds a 108 by 108 photo button that layers the photo area with a camera badge. A plain
    /// click runs ChangePhotoCommand, and a right click opens a menu with change and remove
    /// entries. A remove link is placed under the button.
    /// </summary>
    private static Control PhotoColumn(IServiceProvider services)
    {
        // Covers the photo with ScrimBrush and a localized caption in OnTealBrush while
        // IsPhotoBusy is true. It is the last child of the photo panel, so it draws over both the
        // initials and the image.
        var scrim = WithResource(new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("IsPhotoBusy"),
            Child = WithResource(Localized(new TextBlock
            {
                Classes = { "caption" },
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }, TextBlock.TextProperty, "child-record.photo.working", services), TextBlock.ForegroundProperty, "OnTealBrush")
        }, Border.BackgroundProperty, "ScrimBrush");

        var photo = new Border
        {
            Classes = { "photo" },
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Panel
            {
                Children =
                {
                    new TextBlock
                    {
                        // The "!" prefix negates the bound value, so the initials and the image
                        // are mutually exclusive: the initials show exactly when HasPhoto is
                        // false.
                        Classes = { "initials" },
                        [!TextBlock.TextProperty] = new Binding("Initials"),
                        [!Visual.IsVisibleProperty] = new Binding("!HasPhoto")
                    },
                    new Image
                    {
                        [!Image.SourceProperty] = new Binding("Photo"),
                        Stretch = Stretch.UniformToFill,
                        [!Visual.IsVisibleProperty] = new Binding("HasPhoto")
                    },
                    scrim
                }
            }
        };

        // The badge sits in the bottom-right corner, inset by 2, and shows only while CanEditPhoto
        // is true.
        var camera = new Border
        {
            Classes = { "camera" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 2, 2),
            [!Visual.IsVisibleProperty] = new Binding("CanEditPhoto"),
            Child = new MaterialIcon
            {
                Kind = MaterialIconKind.Camera,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        // The whole menu is disabled when CanEditPhoto is false. The remove entry also needs
        // CanRemovePhoto, so it is enabled only when both flags are true.
        var menu = new ContextMenu { [!InputElement.IsEnabledProperty] = new Binding("CanEditPhoto") };
        menu.Items.Add(Localized(new MenuItem
        {
            [!MenuItem.CommandProperty] = new Binding("ChangePhotoCommand")
        }, HeaderedSelectingItemsControl.HeaderProperty, "child-record.photo.change", services));
        menu.Items.Add(Localized(new MenuItem
        {
            [!MenuItem.CommandProperty] = new Binding("RemovePhotoCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("CanRemovePhoto")
        }, HeaderedSelectingItemsControl.HeaderProperty, "child-record.photo.remove", services));

        // The tooltip and the automation name are both bound to PhotoTip, so a screen reader
        // announces the same text the tooltip shows.
        var photoButton = new Button
        {
            Classes = { "photo-btn" },
            [!InputElement.IsEnabledProperty] = new Binding("CanEditPhoto"),
            [!Button.CommandProperty] = new Binding("ChangePhotoCommand"),
            [!ToolTip.TipProperty] = new Binding("PhotoTip"),
            [!AutomationProperties.NameProperty] = new Binding("PhotoTip"),
            ContextMenu = menu,
            Content = new Panel { Width = 108, Height = 108, Children = { photo, camera } }
        };

        // Offers a second path to RemovePhotoCommand besides the context menu. It is visible only
        // while CanRemovePhoto is true.
        var removeLink = Localized(new Button
        {
            Classes = { "link" },
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 12,
            [!Visual.IsVisibleProperty] = new Binding("CanRemovePhoto"),
            [!Button.CommandProperty] = new Binding("RemovePhotoCommand")
        }, ContentControl.ContentProperty, "child-record.photo.remove", services);

        return new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { photoButton, removeLink }
        };
    }

    /// <summary>
    /// Builds the right-hand column in three Auto rows: the tags with the edit button, the alert
    /// boxes when HasAlerts is true, and the "no alerts" line when HasNoAlerts is true. Both alert
    /// rows bind to separate flags, so the view model keeps them from showing together.
    /// </summary>
    private static Control SummaryColumn(IServiceProvider services)
    {
        // One of two icons shows depending on ConsentOk, next to the text in ConsentLabel.
        var consentTag = new Border
        {
            Classes = { "tag" },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.CheckCircleOutline, [!Visual.IsVisibleProperty] = new Binding("ConsentOk") },
                    new MaterialIcon { Kind = MaterialIconKind.AccountCancelOutline, [!Visual.IsVisibleProperty] = new Binding("!ConsentOk") },
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("ConsentLabel") }
                }
            }
        };
        // The two class bindings take opposite values of ConsentOk. When it is a bool, exactly one
        // of "ok" and "err" is applied, and styles keyed on those classes color the tag.
        consentTag.BindClass("ok", new Binding("ConsentOk"), null);
        consentTag.BindClass("err", new Binding("!ConsentOk"), null);

        // Shows only when HasGroup is true. The swatch painted with GroupBrush is used when
        // HasGroupColor is true; otherwise a fill icon takes its place.
        var groupTag = new Border
        {
            Classes = { "tag" },
            [!Visual.IsVisibleProperty] = new Binding("HasGroup"),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children =
                {
                    new Border
                    {
                        Classes = { "swatch" },
                        [!Border.BackgroundProperty] = new Binding("GroupBrush"),
                        [!Visual.IsVisibleProperty] = new Binding("HasGroupColor")
                    },
                    new MaterialIcon { Kind = MaterialIconKind.FormatColorFill, [!Visual.IsVisibleProperty] = new Binding("!HasGroupColor") },
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("GroupName") }
                }
            }
        };

        // This tag has no visibility binding, so the age label is always shown on the record card.
        var ageTag = new Border
        {
            Classes = { "tag" },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.Restore },
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("AgeLabel") }
                }
            }
        };

        var scheduleTag = new Border
        {
            Classes = { "tag" },
            [!Visual.IsVisibleProperty] = new Binding("HasSchedule"),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.CalendarClock },
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("ScheduleLabel") }
                }
            }
        };

        var siblingTag = new Border
        {
            Classes = { "tag", "teal" },
            [!Visual.IsVisibleProperty] = new Binding("IsSibling"),
            Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("SiblingText") }
        };

        // Shown only while CanEdit is true. The button runs EditCommand, the same command as the
        // Ctrl+E gesture. The outer Localized call sets the tooltip text, and the inner one sets
        // the visible label.
        var editButton = Localized(new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "secondary" },
            VerticalAlignment = VerticalAlignment.Top,
            [!Visual.IsVisibleProperty] = new Binding("CanEdit"),
            [!Button.CommandProperty] = new Binding("EditCommand"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.SquareEditOutline, Width = 16, Height = 16 },
                    Localized(new TextBlock(), TextBlock.TextProperty, "child-record.edit.button", services)
                }
            }
        }, ToolTip.TipProperty, "child-record.edit.tip", services);

        // The tags wrap inside the star column, while the Auto column keeps the edit button at the
        // right edge however many tags there are.
        var tagsRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new WrapPanel
                {
                    Margin = new Thickness(0, 2, 12, 0),
                    Children = { consentTag, groupTag, ageTag, scheduleTag, siblingTag }
                },
                editButton
            }
        };

        // Each alert box has its own flag, so a child with only an allergy shows one box inside
        // the alerts panel.
        var allergyAlert = new Border
        {
            Classes = { "alert", "allergy" },
            [!Visual.IsVisibleProperty] = new Binding("HasAllergy"),
            Child = AlertContent(MaterialIconKind.AlertOctagonOutline, "child-record.alert.allergies", "AllergyText", services)
        };

        var medicationAlert = new Border
        {
            Classes = { "alert", "med" },
            [!Visual.IsVisibleProperty] = new Binding("HasMedication"),
            Child = AlertContent(MaterialIconKind.Stethoscope, "child-record.alert.medication", "MedText", services)
        };

        var alerts = new StackPanel
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0, 10, 0, 0),
            Spacing = 8,
            [!Visual.IsVisibleProperty] = new Binding("HasAlerts"),
            Children = { allergyAlert, medicationAlert }
        };

        // This row is placed in row 2 of the column grid, below the alerts row at row 1.
        var noAlerts = new StackPanel
        {
            [Grid.RowProperty] = 2,
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("HasNoAlerts"),
            Children =
            {
                WithResource(new MaterialIcon { Kind = MaterialIconKind.CheckCircleOutline, Width = 16, Height = 16 },
                    TemplatedControl.ForegroundProperty, "FaintBrush"),
                Localized(new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center },
                    TextBlock.TextProperty, "child-record.alert.none", services)
            }
        };

        // The 24 left margin separates the summary from the photo column.
        return new Grid
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(24, 0, 0, 0),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Children = { tagsRow, alerts, noAlerts }
        };
    }

    /// <summary>
    /// Builds one alert's content: the given icon, a label localized from labelKey, and text bound
    /// to the property path in textPath. For example, the allergy box passes "AllergyText", so its
    /// second line shows that view-model property.
    /// </summary>
    private static Control AlertContent(MaterialIconKind kind, string labelKey, string textPath, IServiceProvider services)
    {
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Children =
            {
                new MaterialIcon { Kind = kind },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(10, 0, 0, 0),
                    Spacing = 2,
                    Children =
                    {
                        Localized(new TextBlock { Classes = { "alertlabel" } }, TextBlock.TextProperty, labelKey, services),
                        new TextBlock { Classes = { "alerttext" }, [!TextBlock.TextProperty] = new Binding(textPath) }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Lays out a hairline in row 0 across both columns, then the attendance facts and the
    /// guardians side by side in row 1. This grid is itself placed in row 1 of the record card
    /// grid, spanning both of its columns.
    /// </summary>
    private static Control FactsGrid(IServiceProvider services)
    {
        // The attendance column is Auto width, and its right margin of 40 keeps the guardians
        // apart from it. The day cells and their panel come from ItemTemplates builders, which run
        // again for each realized panel or item.
        var attends = new StackPanel
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            Margin = new Thickness(0, 0, 40, 0),
            Children =
            {
                Localized(new TextBlock { Classes = { "factlabel" } }, TextBlock.TextProperty, "child-record.facts.attends", services),
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("AttendsDays"),
                    ItemsPanel = PanelTemplate(ItemTemplates.AttendDaysPanel, services),
                    ItemTemplate = ItemTemplate<DaySlots>(ItemTemplates.AttendDayCell, services)
                },
                new TextBlock
                {
                    Classes = { "caption" },
                    Margin = new Thickness(0, 10, 0, 0),
                    MaxWidth = 230,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    [!TextBlock.TextProperty] = new Binding("AttendsNote")
                }
            }
        };

        // The whole guardians block is hidden when CanSeeGuardians is false. Inside it, either the
        // list or the localized "none" text shows, driven by HasGuardians and HasNoGuardians.
        var guardians = new StackPanel
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 1,
            [!Visual.IsVisibleProperty] = new Binding("CanSeeGuardians"),
            Children =
            {
                Localized(new TextBlock { Classes = { "factlabel" } }, TextBlock.TextProperty, "child-record.facts.guardians", services),
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Guardians"),
                    [!Visual.IsVisibleProperty] = new Binding("HasGuardians"),
                    ItemsPanel = PanelTemplate(ItemTemplates.GuardiansPanel, services),
                    ItemTemplate = ItemTemplate<GuardianRow>(ItemTemplates.GuardianCell, services)
                },
                Localized(new TextBlock
                {
                    Classes = { "body", "muted" },
                    [!Visual.IsVisibleProperty] = new Binding("HasNoGuardians")
                }, TextBlock.TextProperty, "child-record.guardians.none", services)
            }
        };

        return new Grid
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnSpanProperty] = 2,
            Margin = new Thickness(0, 20, 0, 0),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Children =
            {
                new Border
                {
                    // The rule spans both columns in row 0, and its bottom margin of 18 spaces it
                    // from the facts below.
                    [Grid.ColumnSpanProperty] = 2,
                    Classes = { "hair" },
                    Margin = new Thickness(0, 0, 0, 18)
                },
                attends,
                guardians
            }
        };
    }

    /// <summary>
    /// Adds two lists to a RecordColumns panel, first MainSections and then SideSections. Both use
    /// the same panel and section-card template and differ only in their source and visibility
    /// flag. The panel itself shows only while HasSections is true.
    /// </summary>
    private static Control SectionColumns(IServiceProvider services)
    {
        var columns = new RecordColumns
        {
            SideWidth = 360,
            Spacing = 16,
            CollapseBelow = 860,
            [!Visual.IsVisibleProperty] = new Binding("HasSections")
        };

        columns.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("MainSections"),
            [!Visual.IsVisibleProperty] = new Binding("HasMainSections"),
            ItemsPanel = PanelTemplate(ItemTemplates.SectionsPanel, services),
            ItemTemplate = ItemTemplate<RecordSectionSlot>(ItemTemplates.SectionCardHost, services)
        });
        columns.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("SideSections"),
            [!Visual.IsVisibleProperty] = new Binding("HasSideSections"),
            ItemsPanel = PanelTemplate(ItemTemplates.SectionsPanel, services),
            ItemTemplate = ItemTemplate<RecordSectionSlot>(ItemTemplates.SectionCardHost, services)
        });

        return columns;
    }

    /// <summary>
    /// Shown while HasNoSections is true, as an icon beside a localized title and explanation.
    /// </summary>
    private static Control NoSectionsCard(IServiceProvider services)
    {
        var icon = WithResource(new MaterialIcon
        {
            Kind = MaterialIconKind.ClipboardTextOutline,
            Width = 28,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Top
        }, TemplatedControl.ForegroundProperty, "FaintBrush");

        return new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("HasNoSections"),
            Padding = new Thickness(22),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children =
                {
                    icon,
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(14, 0, 0, 0),
                        Spacing = 4,
                        Children =
                        {
                            Localized(new TextBlock { Classes = { "strong" } }, TextBlock.TextProperty, "child-record.sections.none.title", services),
                            Localized(new TextBlock { Classes = { "body", "muted" } }, TextBlock.TextProperty, "child-record.sections.none", services)
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Resolves the key through TExtension against the given provider. If the result is a binding,
    /// it is bound so later changes to its source reach the property; any other value is set once.
    /// The same object is returned so the call can wrap a control inside an initializer or a
    /// Children list.
    /// </summary>
    private static T Localized<T>(T target, AvaloniaProperty property, string key, IServiceProvider services)
        where T : AvaloniaObject
    {
        var value = new TExtension(key).ProvideValue(services);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
        return target;
    }

    /// <summary>
    /// Binds the property to a dynamic resource lookup by key. The value is found from the
    /// control's place in the tree once it is attached, and it follows later changes to that
    /// resource.
    /// </summary>
    private static T WithResource<T>(T target, AvaloniaProperty property, string key)
        where T : AvaloniaObject
    {
        target.Bind(property, new DynamicResourceExtension(key));
        return target;
    }

    /// <summary>
    /// The builder runs each time a panel is needed, with the root provider captured here. The cast
    /// throws if the builder returns something other than a Panel.
    /// </summary>
    private static FuncTemplate<Panel?> PanelTemplate(Func<IServiceProvider, object> build, IServiceProvider services)
        => new(() => (Panel?)build(services));

    /// <summary>
    /// The template matches items of type T. Both lambda arguments are ignored, so the built
    /// control reaches its item only through DataContext bindings. The cast throws if the builder
    /// returns something other than a Control.
    /// </summary>
    private static IDataTemplate ItemTemplate<T>(Func<IServiceProvider, object> build, IServiceProvider services)
        => new FuncDataTemplate<T>((_, _) => (Control?)build(services));
}
