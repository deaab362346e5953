/*
 * Builds the whole add-child wizard view in code and binds every part to the view model's
 * properties through the view's DataContext. A "blocked" card and a two-column frame share one
 * panel, and their visibility comes from opposite values of IsBlocked. Inside the frame, a step
 * rail and a question area follow IsWorking, and a completion page spanning both columns follows
 * IsFinished. Key bindings, localized texts, tooltips and themed icon colours are attached by
 * three small helpers. A name scope is created first, the frame is registered in it, and the scope
 * is attached to the view and completed only after the tree is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

public partial class AddChildView : UserControl
{
    /// <summary>
    /// Builds the view tree once and assigns it to Content. Every element reads its state from
    /// bindings, so nothing here has to run again when the view model changes.
    /// </summary>
    private void InitializeLayout()
    {
        // The scope stays detached until the end of the method, so the "Frame" registration below
        // goes into a scope that is not yet completed.
        var nameScope = new NameScope();

        // The wizard style sheet is added to this view's own Styles, so its rules apply only
        // inside this view. They are not applied application-wide.
        Styles.Add(new StyleInclude(new Uri("avares://ZalvoVo/"))
        {
            Source = new Uri("avares://ZalvoVo/Features/Wizards/WizardStyles.axaml")
        });
        // The selector matches a Border with class "rail" nested anywhere under a Border that
        // carries both "wiz" and "narrow", and its setter sets IsVisible to false.
        Styles.Add(new Style(x => x.OfType<Border>().Class("wiz").Class("narrow").Descendant().OfType<Border>().Class("rail"))
        {
            Setters = { new Setter(IsVisibleProperty, false) }
        });

        // Enter and the continue button both run ContinueCommand.
        KeyBindings.Add(CreateKeyBinding("Enter", "ContinueCommand"));
        // Escape and Alt+Left go through the same helper as Enter. Each gesture string must parse,
        // or KeyGesture.Parse throws while the view is built.
        KeyBindings.Add(CreateKeyBinding("Escape", "CancelCommand"));
        // The command resolves through the DataContext at the time of the key press, so the key
        // does nothing while the view model exposes no BackStepCommand.
        KeyBindings.Add(CreateKeyBinding("Alt+Left", "BackStepCommand"));

        // The blocked card binds to IsBlocked and the frame binds to !IsBlocked, so for a boolean
        // value exactly one of the two is visible. It explains the block with a localized title,
        // the view model's BlockedMessage, and a button that runs CloseCommand.
        var blocked = new Border
        {
            Classes = { "wiz" },
            [!IsVisibleProperty] = new Binding("IsBlocked"),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 720,
            Padding = new Thickness(32, 28, 32, 28),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children =
                {
                    new Border
                    {
                        // The icon badge sits in the Auto column, and the text stack in column 1
                        // takes the remaining width of the 720-wide card.
                        Classes = { "badge", "warn" },
                        VerticalAlignment = VerticalAlignment.Top,
                        Child = new MaterialIcon { Kind = MaterialIconKind.AccountLock }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(16, 0, 0, 0),
                        Spacing = 6,
                        Children =
                        {
                            Localized(new TextBlock { Classes = { "h3" } }, TextBlock.TextProperty, "wizard-child.blocked.title"),
                            new TextBlock
                            {
                                Classes = { "body", "muted" },
                                [!TextBlock.TextProperty] = new Binding("BlockedMessage")
                            },
                            Localized(new Button
                            {
                                Classes = { "secondary" },
                                Margin = new Thickness(0, 10, 0, 0),
                                HorizontalAlignment = HorizontalAlignment.Left,
                                [!Button.CommandProperty] = new Binding("CloseCommand")
                            }, ContentControl.ContentProperty, "common.back")
                        }
                    }
                }
            }
        };

        // The rail and the question grid both bind to IsWorking, so they appear and disappear
        // together.
        var rail = new Border
        {
            Classes = { "rail" },
            [!IsVisibleProperty] = new Binding("IsWorking"),
            Child = new DockPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // In a DockPanel that fills its last child, the ScrollViewer is added
                        // after the top heading and the bottom key hint, so it takes only the
                        // space left between them. Moving it earlier in the list would change
                        // which element stretches.
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(24, 26, 20, 16),
                        Spacing = 4,
                        Children =
                        {
                            Localized(new TextBlock { Classes = { "section" } }, TextBlock.TextProperty, "wizard-child.rail.heading"),
                            Localized(new TextBlock { Classes = { "caption" } }, TextBlock.TextProperty, "wizard-child.rail.note")
                        }
                    },
                    Localized(new TextBlock
                    {
                        [DockPanel.DockProperty] = Dock.Bottom,
                        Classes = { "hint" },
                        Margin = new Thickness(24, 0, 20, 20)
                    }, TextBlock.TextProperty, "wizard-child.keys"),
                    new ScrollViewer
                    {
                        Content = new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Rail"),
                            Margin = new Thickness(12, 0, 12, 12),
                            ItemTemplate = new FuncDataTemplate<RailItem>((_, _) => BuildRailItem())
                        }
                    }
                }
            }
        };

        // The banner is shown whenever CreateError is non-null. Both icons sit in column 0 with
        // opposite bindings on CreateErrorIsNotice, so one replaces the other in the same place.
        // The alert icon appears for an error, and the message icon appears when the text is a
        // notice.
        var errorBanner = new Border
        {
            Classes = { "banner", "err" },
            [!IsVisibleProperty] = new Binding("CreateError") { Converter = ObjectConverters.IsNotNull },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children =
                {
                    WithResourceForeground(new MaterialIcon
                    {
                        Kind = MaterialIconKind.AlertCircle,
                        Width = 18,
                        Height = 18,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 1, 0, 0),
                        [!IsVisibleProperty] = new Binding("!CreateErrorIsNotice")
                    }, "ErrBrush"),
                    WithResourceForeground(new MaterialIcon
                    {
                        Kind = MaterialIconKind.MessageAlertOutline,
                        Width = 18,
                        Height = 18,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 1, 0, 0),
                        [!IsVisibleProperty] = new Binding("CreateErrorIsNotice")
                    }, "WarnBrush"),
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "body" },
                        Margin = new Thickness(12, 0, 0, 0),
                        [!TextBlock.TextProperty] = new Binding("CreateError")
                    }
                }
            }
        };
        // The "err" class stays on the banner, so while CreateErrorIsNotice is true the banner carries both
        // "err" and "warn". The binding is anchored on this view so it resolves against the view's
        // DataContext.
        errorBanner.BindClass("warn", new Binding("CreateErrorIsNotice"), this);

        // The cancel button has no Grid.Column set, so it lands in column 0 of the footer grid it
        // is added to.
        var cancelButton = new Button
        {
            Classes = { "ghost" },
            [!Button.CommandProperty] = new Binding("CancelCommand")
        };
        // Localized returns the button, but the result is dropped here. Calling it twice on one
        // button binds the content and the tooltip to separate keys.
        Localized(cancelButton, ContentControl.ContentProperty, "common.cancel");
        Localized(cancelButton, ToolTip.TipProperty, "wizard-child.cancel_tip");

        // The back button is hidden on the first step and disabled while IsBusy, so a step change
        // cannot start while work is running.
        var previousButton = new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "secondary" },
            [!Button.CommandProperty] = new Binding("BackStepCommand"),
            [!IsVisibleProperty] = new Binding("!IsFirstStep"),
            [!IsEnabledProperty] = new Binding("!IsBusy"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.ArrowLeft, Width = 16, Height = 16 },
                    Localized(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "common.back")
                }
            }
        };
        // The tooltip is attached after construction because the object initializer already uses
        // Content for the icon-and-label stack.
        Localized(previousButton, ToolTip.TipProperty, "wizard-child.back_tip");

        // The primary button is enabled only by CanContinue. It does not bind IsBusy itself, so
        // any block during busy work has to come from CanContinue. The trailing icon is hidden
        // while busy, and only the text stays.
        var nextButton = new Button
        {
            [Grid.ColumnProperty] = 3,
            Classes = { "primary" },
            Margin = new Thickness(10, 0, 0, 0),
            MinWidth = 150,
            [!Button.CommandProperty] = new Binding("ContinueCommand"),
            [!IsEnabledProperty] = new Binding("CanContinue"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        // The label is bound rather than localized, so the view model chooses the
                        // wording for each step. The same applies to the icon through
                        // ContinueIcon.
                        [!TextBlock.TextProperty] = new Binding("ContinueText"),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new MaterialIcon
                    {
                        [!MaterialIcon.KindProperty] = new Binding("ContinueIcon"),
                        Width = 16,
                        Height = 16,
                        [!IsVisibleProperty] = new Binding("!IsBusy")
                    }
                }
            }
        };
        // This tooltip is fixed text, while the button label changes with ContinueText.
        Localized(nextButton, ToolTip.TipProperty, "wizard-child.continue_tip");

        // The question area fills frame column 1. Its rows Auto,*,Auto keep the header at the top
        // and the footer at the bottom, with the step content scrolling in between. Footer columns
        // Auto,*,Auto,Auto place cancel at the left, the FixFirst message stretching in the
        // middle, and back and continue at the right. The FixFirst text is shown only while the
        // value is non-null.
        var questions = new Grid
        {
            [Grid.ColumnProperty] = 1,
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            [!IsVisibleProperty] = new Binding("IsWorking"),
            Children =
            {
                new StackPanel
                {
                    // The header stacks the step counter, a progress bar, the heading and the lead
                    // text. The bar runs from 0 to 1, so Progress is a fraction: a value of 0.5
                    // fills half the bar.
                    Margin = new Thickness(36, 26, 36, 0),
                    Children =
                    {
                        new TextBlock
                        {
                            // The counter text comes from StepCounter as a ready string, and the
                            // view does no formatting of its own.
                            Classes = { "section" },
                            [!TextBlock.TextProperty] = new Binding("StepCounter")
                        },
                        new ProgressBar
                        {
                            Classes = { "wiz" },
                            Minimum = 0,
                            Maximum = 1,
                            [!RangeBase.ValueProperty] = new Binding("Progress"),
                            Margin = new Thickness(0, 10, 0, 20)
                        },
                        new TextBlock
                        {
                            Classes = { "h2" },
                            [!TextBlock.TextProperty] = new Binding("Heading")
                        },
                        new WizardCap
                        {
                            Cap = 660,
                            Margin = new Thickness(0, 6, 0, 0),
                            Child = new TextBlock
                            {
                                Classes = { "body", "muted" },
                                [!TextBlock.TextProperty] = new Binding("Lead")
                            }
                        }
                    }
                },
                new ScrollViewer
                {
                    [Grid.RowProperty] = 1,
                    Margin = new Thickness(0, 18, 0, 0),
                    Content = new WizardCap
                    {
                        Cap = 720,
                        Margin = new Thickness(36, 2, 36, 24),
                        Child = new ContentControl
                        {
                            [!ContentControl.ContentProperty] = new Binding("CurrentStep"),
                            [!IsEnabledProperty] = new Binding("!IsBusy")
                        }
                    }
                },
                new Border
                {
                    [Grid.RowProperty] = 2,
                    Classes = { "wizfoot" },
                    Padding = new Thickness(36, 14, 36, 18),
                    Child = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            errorBanner,
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                                Children =
                                {
                                    cancelButton,
                                    new TextBlock
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Classes = { "caption", "error" },
                                        Margin = new Thickness(12, 0, 12, 0),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [!TextBlock.TextProperty] = new Binding("FixFirst"),
                                        [!IsVisibleProperty] = new Binding("FixFirst") { Converter = ObjectConverters.IsNotNull }
                                    },
                                    previousButton,
                                    nextButton
                                }
                            }
                        }
                    }
                }
            }
        };

        // Shown only when HasRecord is true and clickable only when CanLeaveDone is true. A hidden button
        // ignores CanLeaveDone entirely.
        var openButton = new Button
        {
            Classes = { "primary" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            [!Button.CommandProperty] = new Binding("OpenRecordCommand"),
            [!IsVisibleProperty] = new Binding("HasRecord"),
            [!IsEnabledProperty] = new Binding("CanLeaveDone"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.Launch, Width = 16, Height = 16 },
                    Localized(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "wizard-child.done.open")
                }
            }
        };
        // The tooltip is set even while the button is hidden, and it only shows once HasRecord
        // makes the button visible.
        Localized(openButton, ToolTip.TipProperty, "wizard-child.done.open_tip");

        // The completion page spans both frame columns, so it covers the rail's space as well. It
        // is visible on IsFinished, and its content is a fixed 560-wide stack centred
        // horizontally.
        var done = new ScrollViewer
        {
            [Grid.ColumnSpanProperty] = 2,
            [!IsVisibleProperty] = new Binding("IsFinished"),
            Content = new StackPanel
            {
                Width = 560,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 30, 0, 28),
                Children =
                {
                    new Border
                    {
                        // The outer "success" border and the inner border wrap a centred check
                        // icon. Their sizes and colours come from styles, since none are set here.
                        Classes = { "success" },
                        Child = new Border
                        {
                            Child = new MaterialIcon
                            {
                                Kind = MaterialIconKind.CheckBold,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    },
                    Localized(new TextBlock
                    {
                        Classes = { "h1" },
                        Margin = new Thickness(0, 14, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }, TextBlock.TextProperty, "wizard-child.done.title"),
                    new TextBlock
                    {
                        Classes = { "body", "muted" },
                        Margin = new Thickness(0, 4, 0, 0),
                        TextAlignment = TextAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        [!TextBlock.TextProperty] = new Binding("DoneSentence")
                    },
                    new Border
                    {
                        Classes = { "banner", "warn" },
                        Margin = new Thickness(0, 18, 0, 0),
                        [!IsVisibleProperty] = new Binding("HasAboutError"),
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                            Children =
                            {
                                WithResourceForeground(new MaterialIcon
                                {
                                    Kind = MaterialIconKind.AlertOutline,
                                    Width = 18,
                                    Height = 18,
                                    VerticalAlignment = VerticalAlignment.Top,
                                    Margin = new Thickness(0, 1, 0, 0)
                                }, "WarnBrush"),
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "body" },
                                    Margin = new Thickness(12, 0, 12, 0),
                                    [!TextBlock.TextProperty] = new Binding("AboutErrorText")
                                },
                                Localized(new Button
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Classes = { "secondary" },
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [!Button.CommandProperty] = new Binding("RetryAboutCommand"),
                                    [!IsVisibleProperty] = new Binding("CanRetryAbout"),
                                    [!IsEnabledProperty] = new Binding("!IsSavingAbout")
                                }, ContentControl.ContentProperty, "common.retry")
                            }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                        Margin = new Thickness(0, 20, 0, 0),
                        Children =
                        {
                            openButton,
                            new Button
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "secondary" },
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                [!Button.CommandProperty] = new Binding("AddAnotherCommand"),
                                [!IsEnabledProperty] = new Binding("CanLeaveDone"),
                                Content = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 8,
                                    Children =
                                    {
                                        new MaterialIcon { Kind = MaterialIconKind.AccountPlus, Width = 16, Height = 16 },
                                        Localized(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "wizard-child.done.another")
                                    }
                                }
                            }
                        }
                    },
                    new Border
                    {
                        Classes = { "card" },
                        Margin = new Thickness(0, 20, 0, 0),
                        Padding = new Thickness(20, 6, 20, 6),
                        Child = new ItemsControl
                        {
                            // Rows take the DoneRow template of this view's markup.
                            [!ItemsControl.ItemsSourceProperty] = new Binding("DoneRows")
                        }
                    },
                    Localized(new Button
                    {
                        Classes = { "link" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 16, 0, 0),
                        [!Button.CommandProperty] = new Binding("CloseCommand"),
                        [!IsEnabledProperty] = new Binding("CanLeaveDone")
                    }, ContentControl.ContentProperty, "wizard-child.done.close")
                }
            }
        };

        // The frame's grid gives the rail an Auto column, so a hidden rail takes no width and the
        // question area gets the full row. MaxHeight 760 caps the frame's height, while it
        // stretches vertically within that limit.
        var frame = new Border
        {
            Name = "Frame",
            Classes = { "wiz" },
            [!IsVisibleProperty] = new Binding("!IsBlocked"),
            MaxHeight = 760,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { rail, questions, done }
            }
        };
        // Setting Name alone does not make the frame findable by name. Registering it in the scope
        // that is attached to the view below makes name lookups inside this view return it.
        nameScope.Register("Frame", frame);

        // Both cards share one Panel cell and overlap. Their opposite IsBlocked bindings decide
        // which one is seen. The outer cap limits the content to 1080 wide.
        Content = new WizardCap
        {
            Cap = 1080,
            Margin = new Thickness(0, 4, 14, 0),
            Child = new Panel
            {
                Children = { blocked, frame }
            }
        };

        // The scope is attached to the view before it is completed, and the frame is the only name
        // registered in it.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// KeyBinding is not a visual, so it has no DataContext of its own. Binding through this view's
    /// DataContext resolves the command path against the view's view model. KeyGesture.Parse throws
    /// on a gesture string it cannot read, so every gesture passed here must parse.
    /// </summary>
    private KeyBinding CreateKeyBinding(string gesture, string commandPath)
    {
        var keyBinding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
        // For ("Enter", "ContinueCommand") the path becomes "DataContext.ContinueCommand", read
        // from this view. The key follows the command when the DataContext is replaced.
        keyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + commandPath) { Source = this });
        return keyBinding;
    }

    /// <summary>
    /// This helper returns its target so it can be used inside object initializers. It calls
    /// ProvideValue on TExtension with a null service provider.
    /// </summary>
    private static T Localized<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        // What the extension returns for the key decides how it is applied below.
        var value = new TExtension(key).ProvideValue(null!);
        // A binding keeps the property in step with later changes of the localized value. Any
        // other value is set once and does not change afterwards.
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
        return target;
    }

    /// <summary>
    /// The foreground follows the resource named by resourceKey, such as "ErrBrush" or "WarnBrush".
    /// The resource is looked up from the icon's place in the tree, and the colour updates when
    /// that resource changes or becomes reachable.
    /// </summary>
    private static MaterialIcon WithResourceForeground(MaterialIcon icon, string resourceKey)
    {
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable(resourceKey));
        return icon;
    }
}
