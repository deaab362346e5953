using System.Collections.ObjectModel;
using System.Linq;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Setup.Engine;

/// <summary>
/// "There is a setting" demo step: a titled strip of segment buttons (one
/// active), optional preview glyphs sized by the choice and optional toggles.
/// </summary>
internal sealed class DemoSettingsStepViewModel : DemoStepBase
{
    public ObservableCollection<DemoSegmentVm> Segments { get; } = new();

    public ObservableCollection<DemoToggleVm> Toggles { get; } = new();

    public DemoSettingsStepViewModel(string titleKey, string subtitleKey,
        string icon, bool skippable, string? segmentLabelKey,
        (string Key, double Scale)[] segments, int selected, string? previewKey,
        params DemoToggle[] toggles) : base(titleKey, subtitleKey, icon, skippable)
    {
        SegmentLabel = segmentLabelKey is null ? null : Loc.T(segmentLabelKey);
        // An out-of-range selected index leaves every segment inactive, and PreviewSize then falls
        // back to scale 1, which gives 16.
        for (var i = 0; i < segments.Length; i++)
            Segments.Add(new DemoSegmentVm(this, segments[i].Key,
                segments[i].Scale) { IsSelected = i == selected });
        Preview = previewKey is null ? null : Loc.T(previewKey);
        foreach (var t in toggles)
            Toggles.Add(new DemoToggleVm(t));
    }

    public string? SegmentLabel { get; }

    public bool HasSegments => Segments.Count > 0;

    public string? Preview { get; }

    public bool HasPreview => Preview is not null;

    /// <summary>Icon size of the previews, from the active segment.</summary>
    public double PreviewSize =>
        16 * (Segments.FirstOrDefault(s => s.IsSelected)?.Scale ?? 1);

    /// <summary>Extra switches next to the segment strip.</summary>
    public bool HasToggles => Toggles.Count > 0;

    public void SelectSegment(DemoSegmentVm s)
    {
        // Matching by reference keeps exactly one segment active, and a segment that is not in
        // this list clears them all.
        foreach (var seg in Segments)
            seg.IsSelected = ReferenceEquals(seg, s);
        // PreviewSize is computed from the segments, so the view only refreshes it when told here;
        // a segment with scale 1.5 gives 24.
        OnPropertyChanged(nameof(PreviewSize));
    }
}
