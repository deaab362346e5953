/*
 * Holds a fixed day label and two change-notifying flags, Am and Pm.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalvoVo.Desktop.Features.Children.Record;

public sealed partial class EditDay : ObservableObject
{
    /// <summary>
    /// Writes the backing fields directly, so setup raises no change notifications.
    /// </summary>
    public EditDay(string label, bool am, bool pm) { Label = label; _am = am; _pm = pm; }
    public string Label { get; }
    [ObservableProperty] private bool _am, _pm;
}
