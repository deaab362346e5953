using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.DesignTime;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Services;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Children.List;

/// <summary>
/// Children list view.
/// </summary>
public partial class ChildrenListView : UserControl
{
 private static void OpenFolder(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    // Stop propagation so the parent row PointerPressed doesn't also fire
    // (which would open the edit dialog AND the folder).
    e.Handled = true;
    // The event is marked handled even when the DataContext is not a ChildItem, so then nothing
    // opens.
    if (sender is Control c && c.DataContext is ChildItem item)
      StorageService.OpenFolder(StorageService.ChildDir(item.UserId));
  }

  /// <summary>
  /// Week cell: morning and afternoon bars above the day letter.
  /// </summary>
  internal static readonly FuncDataTemplate<object> WeekDayTemplate = new((_, _) =>
  {
    // Bindings are resolved against the cell's DataContext, so the data argument is not needed.
    var panel = new StackPanel { Spacing = 1 };

    var am = new Border();
    am.Classes.Add("weekam");
    am.BindClass("on", new Binding("Am"), null);
    panel.Children.Add(am);

    var pm = new Border();
    pm.Classes.Add("weekpm");
    pm.BindClass("on", new Binding("Pm"), null);
    panel.Children.Add(pm);

    var letter = new TextBlock { Margin = new Thickness(0, 1, 0, 0) };
    letter.Classes.Add("weekletter");
    letter.Bind(TextBlock.TextProperty, new Binding("Letter"));
    panel.Children.Add(letter);

    return panel;
  });

  /// <summary>
  /// Guardians cell: icon and names, or a placeholder when there are none.
  /// </summary>
  internal static readonly FuncDataTemplate<object> GuardiansTemplate = new((_, _) =>
  {
    var panel = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Background = Brushes.Transparent,
    };
    panel.Bind(ToolTip.TipProperty, new Binding("GuardiansTooltip"));

    var icon = new MaterialIcon { Kind = MaterialIconKind.AccountMultipleOutline };
    icon.Classes.Add("cellicon");
    icon.Bind(Visual.IsVisibleProperty, new Binding("HasGuardians"));
    panel.Children.Add(icon);

    var names = new TextBlock();
    names.Classes.Add("cell");
    names.Bind(Visual.IsVisibleProperty, new Binding("HasGuardians"));
    names.Bind(TextBlock.TextProperty, new Binding("GuardiansText"));
    panel.Children.Add(names);

    var none = new TextBlock();
    none.Classes.Add("cell");
    none.Classes.Add("none");
    // The negated binding keeps this placeholder visible exactly when the icon and names are
    // hidden.
    none.Bind(Visual.IsVisibleProperty, new Binding("!HasGuardians"));
    // The markup extension is called from code, so its result may be a binding or a plain value; a
    // binding is attached as is, anything else becomes fixed text.
    var noneText = new TExtension("children-list.guardians.none").ProvideValue(null!);
    if (noneText is IBinding noneBinding)
      none.Bind(TextBlock.TextProperty, noneBinding);
    else
      none.Text = noneText?.ToString();
    panel.Children.Add(none);

    return panel;
  });

  /// <summary>
  /// Status cell: a pill marked "ok" when the status is fine.
  /// </summary>
  internal static readonly FuncDataTemplate<object> StatusTemplate = new((_, _) =>
  {
    var pill = new Border();
    pill.Classes.Add("pill");
    pill.BindClass("ok", new Binding("IsOk"), null);

    var label = new TextBlock();
    label.Bind(TextBlock.TextProperty, new Binding("Status"));
    pill.Child = label;

    return pill;
  });
}
