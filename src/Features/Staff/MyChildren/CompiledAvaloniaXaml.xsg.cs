/*
 * Builds the view's layout by replacing its content with a grid.
 */
using Avalonia.Controls.Primitives;

namespace ZalvoVo.Desktop.Features.Staff.MyChildren
{
    partial class MyChildrenView
    {
        private static void BuildLayout(MyChildrenView rootInstance)
        {
            // UniformGrid gives every cell equal size, three cells per row.
            rootInstance.Content = new UniformGrid { Columns = 3 };
        }
    }
}
