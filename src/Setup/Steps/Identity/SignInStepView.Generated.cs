using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls.Primitives;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Setup.Steps.Identity
{
    partial class SignInStepView : global::Avalonia.Controls.UserControl
    {
    }
}
