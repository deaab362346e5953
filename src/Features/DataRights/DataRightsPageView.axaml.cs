/*
 * Code-behind for a data-rights page. The constructor assigns code-built item templates to the
 * request list and the detail area. A click handler copies a reference string to the clipboard and
 * notifies the view model. A static factory builds a bordered, padded template for a
 * ContentControl, whose presenter shows the control's content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using ZalvoVo.Desktop.Core;

namespace ZalvoVo.Desktop.Features.DataRights
{
    public partial class DataRightsPageView : UserControl
    {
        /// <summary>
        /// Re-read from DataContext on every access, so it is null whenever DataContext is unset or
        /// of another type; callers use ?. for that reason.
        /// </summary>
        private DataRightsPageViewModel? _vm => DataContext as DataRightsPageViewModel;

        public DataRightsPageView()
        {
            InitializeComponent();
            // Set after InitializeComponent, because that call assigns the named RequestList and
            // Detail controls.
            RequestList.ItemTemplate = new FuncDataTemplate<RequestRow>((_, _) => BuildRequestRow());
            Detail.ContentTemplate = new FuncDataTemplate<RequestRow>((_, _) => BuildRequestDetail(null!));
        }

        // Copies the text from the button's Tag to the clipboard.
        private async void CopyRef_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string text) return;
            // The top level is null if this control is not in a visual tree; the handler then
            // returns without copying anything.
            var top = TopLevel.GetTopLevel(this);
            var clipboard = top?.Clipboard;
            if (clipboard == null) return;
            try
            {
                await clipboard.SetTextAsync(text);
                // The view model is notified only after the clipboard write completes without
                // throwing.
                _vm?.ReferenceCopied();
            }
            catch (System.Exception ex)
            {
                // Errors are caught and logged because this is an async void handler, so an
                // exception here would have no caller to catch it.
                Log.Warn("copy reference failed: " + ex.Message);
            }
        }

        // Template: a frame with padding around the content.
        private static FuncControlTemplate<ContentControl> CreateFramedContentTemplate() =>
            new FuncControlTemplate<ContentControl>((_, _) =>
            {
                var border = new Border();
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                // Fixed 1-pixel border and 16 horizontal by 8 vertical padding are set at Template
                // priority, while the background and brush follow the templated control.
                border.SetValue(Border.BorderThicknessProperty, new Thickness(1), BindingPriority.Template);
                // A dynamic resource, so the corner radius updates when the "RadiusMd" resource
                // changes.
                border.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusMd"));
                border.SetValue(Decorator.PaddingProperty, new Thickness(16, 8), BindingPriority.Template);

                var presenter = new ContentPresenter();
                border.Child = presenter;
                // The presenter forwards the control's Content and ContentTemplate, so the
                // template shows whatever the control holds.
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
                return border;
            });
    }
}
