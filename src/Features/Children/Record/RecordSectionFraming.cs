namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>A section that draws its own frame once it is shown (see <see cref="RecordSectionSlot.SelfFramed"/>).</summary>
public interface ISelfFramedSection
{
    bool IsShown { get; }
}

/// <summary>A section that folds away, frame and all, while it has nothing to show.</summary>
public interface ICollapsibleSection
{
    bool IsCollapsed { get; }
}
