using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Core.Navigation;

/// <summary>Moves between pages inside the shell.</summary>
public interface INavigator
{
    /// <summary>Shows a feature and clears the back stack.</summary>
    void GoTo(string featureKey);

    /// <summary>Opens a feature over the current page; Back returns.</summary>
    void Open(string featureKey, object? parameter = null);

    void Push(PageViewModel page);

    void Back();

    bool CanGoBack { get; }
}

/// <summary>A page whose content keeps a narrow reading width.</summary>
public interface INarrowPage;

/// <summary>A page that draws its own header, so the shell's is hidden.</summary>
public interface IDrawsOwnHeader;
