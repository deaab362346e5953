using System.Reflection;

namespace ZalvoVo.Desktop.Core.Navigation;

/// <summary>
/// A feature exists iff a class carries <see cref="NavFeatureAttribute"/>. The catalogue is built
/// by reflection at first access, so no feature has to be registered by hand.
/// </summary>
public sealed record FeatureDescriptor(NavFeatureAttribute Meta, Type ViewModelType)
{
    /// <summary>Hidden, role-mismatched and capability-missing features are all invisible.</summary>
    public bool IsVisibleTo(Auth.AuthService auth)
    {
        if (Meta.Hidden) return false;
        // An empty Roles list admits every role. Hidden is checked first, so a hidden page stays
        // out whatever the actor holds.
        if (Meta.Roles.Length > 0 && !auth.HasAny(Meta.Roles)) return false;
        if (Meta.Capability is { } cap && !auth.Can(cap)) return false;
        return true;
    }

    /// <summary>
    /// Needs a public parameterless constructor, otherwise Activator throws.
    /// </summary>
    public Desktop.ViewModels.PageViewModel Create() =>
        (Desktop.ViewModels.PageViewModel)Activator.CreateInstance(ViewModelType)!;

    /// <summary>Detail VMs that take a parameter in their constructor.</summary>
    public Desktop.ViewModels.PageViewModel Create(object? parameter) =>
        parameter is null
            ? Create()
            : (Desktop.ViewModels.PageViewModel)Activator.CreateInstance(ViewModelType, parameter)!;
}

public static class FeatureCatalog
{
    /// <summary>
    /// Built once when the type is first touched. An exception here resurfaces as a
    /// TypeInitializationException on every access.
    /// </summary>
    public static IReadOnlyList<FeatureDescriptor> All { get; } = Discover();

    /// <summary>
    /// The first match the signed-in user can see wins, else the first match: one key can serve
    /// different roles with different pages (<c>home</c>). Keys differing only in case shadow later
    /// entries in sorted order.
    /// </summary>
    public static FeatureDescriptor? Find(string key)
    {
        var matches = All.Where(f => string.Equals(f.Meta.Key, key, StringComparison.OrdinalIgnoreCase)).ToList();
        return matches.FirstOrDefault(f => Svc.Auth is { } auth && f.IsVisibleTo(auth)) ?? matches.FirstOrDefault();
    }

    public static IEnumerable<FeatureDescriptor> VisibleTo(Auth.AuthService auth) =>
        All.Where(f => f.IsVisibleTo(auth));

    /// <summary>
    /// Only concrete PageViewModel subclasses in this assembly are scanned. Section sorts by enum
    /// value, and ties on Order keep reflection order.
    /// </summary>
    private static List<FeatureDescriptor> Discover() =>
        typeof(FeatureCatalog).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(Desktop.ViewModels.PageViewModel).IsAssignableFrom(t))
            .Select(t => new { Type = t, Meta = t.GetCustomAttribute<NavFeatureAttribute>() })
            .Where(x => x.Meta is not null)
            .Select(x => new FeatureDescriptor(x.Meta!, x.Type))
            .OrderBy(d => d.Meta.Section).ThenBy(d => d.Meta.Order)
            .ToList();
}
