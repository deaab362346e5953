/*
 * Maps a view model to its view by swapping ViewModel for View in the full type name, and caches
 * each answer per type, misses included, under a lock.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace ZalvoVo.Desktop;

/// <summary>Finds the view of a view model by name: <c>FooViewModel</c> → <c>FooView</c>.</summary>
public sealed class ViewLocator : IDataTemplate
{
    private static readonly Dictionary<Type, Type?> Views = new();

    /// <summary>
    /// Each call creates a new view through its parameterless constructor; nothing is reused
    /// between calls.
    /// </summary>
    public Control? Build(object? data) =>
        data is not null && ViewFor(data.GetType()) is { } view ? (Control)Activator.CreateInstance(view)! : null;

    public bool Match(object? data) => data is not null && ViewFor(data.GetType()) is not null;

    private static Type? ViewFor(Type type)
    {
        lock (Views)
        {
            if (Views.TryGetValue(type, out var view)) return view;
            // Replaces every occurrence, namespace parts included: App.ViewModels.FooViewModel
            // becomes App.Views.FooView.
            var name = type.FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
            // A name with no ViewModel in it gets null without a lookup. The search covers only
            // the view model's own assembly.
            view = name == type.FullName ? null : type.Assembly.GetType(name);
            return Views[type] = view is not null && typeof(Control).IsAssignableFrom(view) ? view : null;
        }
    }
}
