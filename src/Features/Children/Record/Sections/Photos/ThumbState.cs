namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;

/// <summary>Where a tile's thumbnail stands.</summary>
public enum ThumbState { NotStarted, Loading, Loaded, Failed, NoSource }

/// <summary>An item that loads its picture once it is asked to (when it comes on screen).</summary>
public interface ILazyLoad
{
    void EnsureLoaded();
}
