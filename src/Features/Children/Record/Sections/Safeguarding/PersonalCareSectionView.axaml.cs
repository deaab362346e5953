/*
 * Avalonia code-behind that loads this control's markup, then hands the control to
 * SectionLifetime.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

public partial class PersonalCareSectionView : UserControl
{
    public PersonalCareSectionView()
    {
        InitializeComponent();
        // Runs after InitializeComponent, so the markup's controls already exist when
        // SectionLifetime receives this.
        new SectionLifetime(this);
    }
}
