#pragma warning disable CS0105
using global::System;
using global::System.CodeDom.Compiler;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Data.Core;
using global::Avalonia.Data;
using global::Avalonia.Input;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using global::Avalonia.Media;
using global::Avalonia.Media.Imaging;
using global::Avalonia.Platform;
using global::System.Windows.Input;
using ZalvoVo.Desktop.Features.SystemGates;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons.Avalonia;
using Material.Icons;
using Avalonia.Interactivity;
using Avalonia.Styling;

namespace ZalvoVo.Desktop.Features.SystemGates
{
    public partial class RoleProblemView : global::Avalonia.Controls.UserControl
    {
        public RoleProblemView()
        {
            // Passing true makes InitializeComponent load the control's markup, so child controls
            // exist only after this call; constructor code that uses them must follow it.
            InitializeComponent(true);
        }
    }
}
