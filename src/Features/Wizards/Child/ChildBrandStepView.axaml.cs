/*
 * Avalonia user control whose only behavior is loading its layout from paired markup.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

public partial class ChildBrandStepView : UserControl
{
    public ChildBrandStepView()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
