/*
 * Code-behind for an Avalonia user control whose layout is defined in paired XAML.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

public partial class FilesStepView : UserControl
{
   public FilesStepView()
   {
      // Builds the control tree from the XAML; named controls are unset before this call.
      InitializeComponent();
   }
}
