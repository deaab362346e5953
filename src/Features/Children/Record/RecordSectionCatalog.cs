using System.Reflection;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>
/// Marks a clinical-record section for automatic discovery: a ViewModel
/// carrying this attribute and implementing <see cref="IChildRecordSection"/>
/// is picked up by <see cref="RecordSectionCatalog"/>. The <c>Id</c> must be
/// stable and unique.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ChildRecordSectionAttribute : Attribute
{
    /// <param name="id">Unique navigation slot (PascalCase by convention).</param>
    public ChildRecordSectionAttribute(string id) => Id = id;

    /// <summary>Unique navigation slot id.</summary>
    public string Id { get; }

    /// <summary>
    /// Rail position — ascending; ties broken by <see cref="Id"/>. Use
    /// multiples of 10 so new sections can slot between existing ones.
    /// Defaults to 100.
    /// </summary>
    public int Order { get; set; } = 100;

    /// <summary>
    /// Panel goes to the right column (fixed width, e.g. billing).
    /// </summary>
    public bool SideColumn { get; set; }
}

/// <summary>
/// Reflection discovery for <see cref="ChildRecordSectionAttribute"/>-marked
/// clinical-record sections. The result is fixed for the process, so the
/// scan runs at most once.
/// </summary>
internal static class RecordSectionCatalog
{
    /// <summary>
    /// One discovered section: the concrete view-model type and its
    /// registration data.
    /// </summary>
    public sealed record Entry(Type Type, ChildRecordSectionAttribute Meta);

    /// <summary>
    /// Lazy's default mode runs Discover once, even when first accessed from several threads.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Entry>> All = new(Discover);

    /// <summary>Discovered sections, sorted by <c>Order</c> then <c>Id</c> (ordinal).</summary>
    public static IReadOnlyList<Entry> Entries => All.Value;

    private static IReadOnlyList<Entry> Discover()
    {
        Type[] types;

        try
        {
            // Only this assembly is scanned, so sections declared elsewhere are never found.
            types = typeof(RecordSectionCatalog).Assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // One unresolvable type must not empty the whole catalogue
            // (its slot in Types is null) — scan what resolved.
            types = ex.Types
                .Where(t => t is not null)
                .Cast<Type>()
                .ToArray();
        }

        var found = new List<Entry>();

        foreach (var type in types)
        {
            try
            {
                if (type.IsAbstract || type.IsInterface
                    || !typeof(IChildRecordSection).IsAssignableFrom(type))
                {
                    continue;
                }

                // This is checked before the attribute, so a non-ViewModelBase implementer is
                // warned about even when it carries no attribute.
                if (!typeof(ViewModelBase).IsAssignableFrom(type))
                {
                    Log.Warn(
                        $"child-record: {type.Name} is not a ViewModelBase; skipped");
                    continue;
                }

                // The attribute is not inherited, so a subclass of a marked section is found only
                // if it carries its own attribute.
                var meta = type.GetCustomAttribute<ChildRecordSectionAttribute>();
                if (meta is null)
                {
                    continue;
                }

                // GetConstructor with EmptyTypes matches only a public instance constructor; a
                // private or protected one is skipped.
                if (type.GetConstructor(Type.EmptyTypes) is null)
                {
                    Log.Warn(
                        $"child-record: {type.Name} has no public parameterless constructor; skipped");
                    continue;
                }

                found.Add(new Entry(type, meta));
            }
            catch (Exception ex)
            {
                // Per-type catch: one type that fails inspection is logged and the rest of the
                // scan continues.
                Log.Warn($"child-record: could not inspect {type.Name}: {ex.Message}");
            }
        }

        // Ordinal tie-break: at equal Order, uppercase ids sort before lowercase ones. Example:
        // "Notes" comes before "billing".
        return found
            .OrderBy(e => e.Meta.Order)
            .ThenBy(e => e.Meta.Id, StringComparer.Ordinal)
            .ToList();
    }
}
