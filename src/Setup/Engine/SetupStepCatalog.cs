using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Setup.Engine;

/// <summary>
/// Immutable pairing of one discovered <see cref="ISetupStep"/> ViewModel type with
/// its read-once <see cref="SetupStepAttribute"/>.
/// </summary>
public sealed record SetupStepDescriptor(Type Type, SetupStepAttribute Meta);

/// <summary>
/// Reflection-discovers every concrete <see cref="ISetupStep"/> ViewModel in THIS
/// assembly, orders them by (<see cref="SetupPhase"/>, <see cref="SetupStepAttribute.Order"/>,
/// Id), and stamps out one <see cref="SetupStepEntry"/> per surviving entry. FIRST-WINS on a
/// duplicate Id.
/// </summary>
/// <remarks>
/// A step must be a <see cref="ViewModelBase"/> that also implements
/// <see cref="ISetupStep"/>, has a public parameterless constructor and carries
/// <see cref="SetupStepAttribute"/>; anything else is logged and ignored.
/// </remarks>
public static class SetupStepCatalog
{
    private static IReadOnlyList<SetupStepDescriptor>? _all;

    /// <summary>All surviving step descriptors, discovered once per process and cached.</summary>
    public static IReadOnlyList<SetupStepDescriptor> All => _all ??= Discover();

    private static List<SetupStepDescriptor> Discover()
    {
        Type[] types;
        // ex.Types holds null for each type that failed to load, and only those are dropped.
        try { types = typeof(SetupStepCatalog).Assembly.GetTypes(); }
        catch (System.Reflection.ReflectionTypeLoadException ex)
        {
            // A type that fails to load shouldn't take the whole step set down with it.
            types = ex.Types.Where(t => t != null).ToArray()!;
        }

        var withAttr = new List<SetupStepDescriptor>();
        foreach (var t in types)
        {
            // With inherit: false, a subclass of a step is not discovered unless it carries its
            // own attribute.
            var meta = t.GetCustomAttribute<SetupStepAttribute>(inherit: false);
            if (meta is null) continue;
            if (t.IsAbstract || !typeof(ViewModelBase).IsAssignableFrom(t) || !typeof(ISetupStep).IsAssignableFrom(t))
            {
                Log.Warn($"[SetupStep(\"{meta.Id}\")] on {t.FullName} ignored: it must be a concrete ViewModelBase implementing ISetupStep");
                continue;
            }
            // This finds only a public instance constructor, which is the one
            // Activator.CreateInstance(Type) calls later.
            if (t.GetConstructor(Type.EmptyTypes) is null)
            {
                Log.Warn($"[SetupStep(\"{meta.Id}\")] on {t.FullName} ignored: it needs a public parameterless constructor");
                continue;
            }
            withAttr.Add(new SetupStepDescriptor(t, meta));
        }

        // FIRST-WINS on Id: entries are keyed by Id, so a duplicate is logged and dropped.
        var ordered = withAttr
            .OrderBy(d => d.Meta.Phase)
            .ThenBy(d => d.Meta.Order)
            .ThenBy(d => d.Meta.Id, StringComparer.Ordinal)
            .ToList();

        // Sorting ran first, so "first" means earliest by phase, order and ordinal id, not
        // assembly order. Ids that differ only in case clash: "Theme" and "theme" in the same slot
        // keep "Theme", which sorts first ordinally.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var deduped = new List<SetupStepDescriptor>();
        foreach (var d in ordered)
        {
            if (seen.Add(d.Meta.Id)) deduped.Add(d);
            else Log.Warn($"duplicate setup step id '{d.Meta.Id}' on {d.Type.FullName} ignored");
        }
        return deduped;
    }

    /// <summary>
    /// Hydrates one <see cref="SetupStepEntry"/> per discovered step the given mode
    /// actually uses (<see cref="SetupStepAttribute.Rerunnable"/> filters this for
    /// <see cref="SetupWizardMode.Rerun"/>; other modes use every step). A step type whose
    /// parameterless constructor throws is logged and left OUT of the set.
    /// </summary>
    public static List<SetupStepEntry> CreateEntries(SetupWizardMode mode)
    {
        var entries = new List<SetupStepEntry>();
        foreach (var d in All)
        {
            // Rerun keeps only steps marked Rerunnable; every other mode keeps them all.
            if (mode == SetupWizardMode.Rerun && !d.Meta.Rerunnable) continue;
            try
            {
                // A throwing constructor surfaces as TargetInvocationException, which is caught
                // below. The cast cannot fail, since discovery checked for ViewModelBase.
                var vm = (ViewModelBase)Activator.CreateInstance(d.Type)!;
                entries.Add(new SetupStepEntry(vm, d.Meta));
            }
            catch (Exception ex)
            {
                Log.Error($"setup step '{d.Meta.Id}' ({d.Type.Name}) could not be created; leaving it out", ex);
            }
        }
        return entries;
    }
}
