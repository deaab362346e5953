/*
 * Builds, in code, the visual tree for one clickable photo card: a button holding a rounded,
 * clipped 250-pixel frame that stacks a cropped image, a caption over a darkening strip and a
 * top-right counter badge. All item data arrives through bindings to the button's data context
 * (Command, Name, HeroBitmap, CaptionText, HasMultipleMedia, MediaCounter), so any item exposing
 * those properties can use it. Theme-dependent brush and font come from resources looked up by
 * key.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop;
using ZalvoVo.Desktop.Assets;
using ZalvoVo.Desktop.Features.Activities;
using ZalvoVo.Desktop.Features.Account;
using ZalvoVo.Desktop.Features.Auth;
using ZalvoVo.Desktop.Features.ChildShell;
using ZalvoVo.Desktop.Features.Publications;
using ZalvoVo.Desktop.Features.Students;
using ZalvoVo.Desktop.Insforge;
using ZalvoVo.Desktop.Services;
using Material.Icons;
using Material.Icons.Avalonia;
using System;

namespace ZalvoVo.Desktop.Features.ParentHome;

public partial class ParentHomePageView : UserControl
{
    private partial class XamlClosure_50
    {
        /// <summary>
        /// The service provider argument is ignored, and each call returns a new tree rooted at the
        /// button.
        /// </summary>
        public static object Build_9(global::System.IServiceProvider _)
        {
            var photoButton = new Button();
            photoButton.Classes.Add("photo");
            // These bindings name no source, so they resolve against the DataContext the button
            // inherits; Name becomes the accessible name.
            photoButton.Bind(Button.CommandProperty, new Binding("Command"));
            photoButton.Bind(AutomationProperties.NameProperty, new Binding("Name"));

            // ClipToBounds makes the corner radius also trim the child content, so the cropped
            // image cannot spill past the rounded corners.
            var frame = new Border
            {
                CornerRadius = new CornerRadius(24, 24, 24, 24),
                ClipToBounds = true,
                Height = 250
            };
            // A resource observable updates the placeholder brush if the resource changes; it
            // shows wherever the image leaves the frame uncovered.
            frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable("PhotoPlaceholderBrush"));
            photoButton.Content = frame;

            // A Panel overlays its children in insertion order, so the image drawn first sits
            // beneath the shade and the badge.
            var layers = new Panel();
            frame.Child = layers;

            // UniformToFill fills the whole frame and crops the overflow instead of letterboxing.
            var heroImage = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            heroImage.Bind(Image.SourceProperty, new Binding("HeroBitmap"));
            layers.Children.Add(heroImage);

            var captionShade = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = 72
            };
            // Relative points (0,0) to (0,1) run the gradient top to bottom across the 72-pixel
            // strip at any width.
            var shadeBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.0, 1.0, RelativeUnit.Relative)
            };
            shadeBrush.GradientStops.Add(new GradientStop
            {
                Color = Color.FromUInt32(0x00000000U),
                Offset = 0
            });
            shadeBrush.GradientStops.Add(new GradientStop
            {
                Color = Color.FromUInt32(0x8C000000U),
                Offset = 1
            });
            captionShade.Background = shadeBrush;

            var captionText = new TextBlock
            {
                Margin = new Thickness(14, 0, 14, 12),
                VerticalAlignment = VerticalAlignment.Bottom,
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFU)
            };
            captionText.Bind(TextBlock.FontFamilyProperty, captionText.GetResourceObservable("BodyFont"));
            captionText.Bind(TextBlock.TextProperty, new Binding("CaptionText"));
            captionShade.Child = captionText;
            layers.Children.Add(captionShade);

            var counterBadge = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10, 10, 10, 10),
                CornerRadius = new CornerRadius(12, 12, 12, 12),
                Padding = new Thickness(9, 4, 9, 4),
                Background = new ImmutableSolidColorBrush(0x59000000U)
            };
            // The badge appears only while HasMultipleMedia is true.
            counterBadge.Bind(Visual.IsVisibleProperty, new Binding("HasMultipleMedia"));

            var counterText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFU)
            };
            counterText.Bind(TextBlock.FontFamilyProperty, counterText.GetResourceObservable("BodyFont"));
            counterText.Bind(TextBlock.TextProperty, new Binding("MediaCounter"));
            counterBadge.Child = counterText;
            layers.Children.Add(counterBadge);

            return photoButton;
        }
    }
}
