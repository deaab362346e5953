/*
 * Builds a row of shapes with no text or data, laid out like a list item and styled through the
 * "bone" class. Build_1 creates a three-column Grid, puts a round block in the first column, two
 * stacked bars in the middle and a short bar in the last, then returns the Grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
namespace ZalvoVo.Desktop.Features.Support.Inbox {
    /// <summary>
    /// SupportInboxView 클래스
    /// </summary>
    public partial class SupportInboxView : global::Avalonia.Controls.UserControl {
        private partial class XamlClosure_59 {
            public static object Build_1(global::System.IServiceProvider nameScope) {
                var row = new Grid();
                // Auto, star, auto: the outer columns size to their fixed-width blocks and the
                // middle column takes whatever width remains.
                row.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                };
                row.Margin = new Thickness(10, 10, 12, 10);
                row.Opacity = 0.8;

                var avatar = new Border();
                avatar.Classes.Add("bone");
                avatar.Width = 38;
                avatar.Height = 38;
                // A radius of 19 is half the 38 width and height, so the block is drawn as a
                // circle.
                avatar.CornerRadius = new CornerRadius(19, 19, 19, 19);
                row.Children.Add(avatar);

                var textStack = new StackPanel();
                // Without this call the stack would default to column 0 and overlap the avatar.
                Grid.SetColumn(textStack, 1);
                textStack.Margin = new Thickness(12, 2, 12, 0);
                textStack.Spacing = 8;
                row.Children.Add(textStack);

                var titleBar = new Border();
                titleBar.Classes.Add("bone");
                titleBar.Height = 11;
                titleBar.Width = 120;
                titleBar.HorizontalAlignment = HorizontalAlignment.Left;
                textStack.Children.Add(titleBar);

                var previewBar = new Border();
                previewBar.Classes.Add("bone");
                previewBar.Height = 9;
                // With no Width set, the bar fills the middle column less the stack's 12-unit side
                // margins.
                previewBar.HorizontalAlignment = HorizontalAlignment.Stretch;
                textStack.Children.Add(previewBar);

                var timeBar = new Border();
                // The last column is Auto, so its width follows this bar's fixed 32.
                Grid.SetColumn(timeBar, 2);
                timeBar.Classes.Add("bone");
                timeBar.Height = 9;
                timeBar.Width = 32;
                timeBar.VerticalAlignment = VerticalAlignment.Top;
                timeBar.Margin = new Thickness(0, 4, 0, 0);
                row.Children.Add(timeBar);

                return row;
            }
        }
    }
}
