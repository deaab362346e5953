using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Links;

/// <summary>External links — a launcher for the outside services the signed-in user's roles
/// may reach. Each entry comes from <see cref="ExternalLink.All"/>.</summary>
[NavFeature("links", TitleKey = "external-links.nav", Icon = "OpenInNew", Section = NavSection.Operations, Order = 90,
    Roles = ["staff", "hr", "admin", "support"])]
public sealed class LinksPageViewModel : PageViewModel
{
    protected override string TitleKey => "external-links.title";
    public override string Subtitle => Loc.T("external-links.subtitle");

    public ObservableCollection<ExternalLinkRow> Links { get; } = [];

    /// <summary>Plain count line ("Three external links") — counts the links shown.</summary>
    public string LinkCountText => Links.Count == 1
        ? Loc.T("external-links.count_one")
        : Loc.T("external-links.count_many", Links.Count);

    protected override Task LoadAsync()
    {
        // The role filter is applied only here; design data shows every link unfiltered.
        Fill(ExternalLink.All.Where(IsVisible));
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public override void ApplyDesignData() => Fill(ExternalLink.All);

    private void Fill(IEnumerable<ExternalLink> links)
    {
        // Clearing first makes a reload replace the list rather than append to it.
        Links.Clear();
        foreach (var link in links) Links.Add(new ExternalLinkRow(link));
        IsEmpty = Links.Count == 0;
        // LinkCountText is computed, so the collection changes alone don't refresh it and it must
        // be raised by hand after each refill.
        OnPropertyChanged(nameof(LinkCountText));
    }

    /// <summary>
    /// A link with no roles is open to every user; admins see every link whatever roles it lists.
    /// </summary>
    private static bool IsVisible(ExternalLink l) =>
        l.Roles.Length == 0 || Auth.IsAdmin || Auth.HasAny(l.Roles);
}

/// <summary>One roster entry, ready to bind. Strings + commands only; the view owns the icon.</summary>
public sealed partial class ExternalLinkRow(ExternalLink link) : ObservableObject
{
    private readonly ExternalLink _link = link;

    public string Title       => Loc.T($"external-links.link.{_link.Key}.title");
    public string Tag         => Loc.T($"external-links.link.{_link.Key}.tag");
    public string Body        => Loc.T($"external-links.link.{_link.Key}.body");
    public string SignIn      => Loc.T($"external-links.link.{_link.Key}.signin");
    public string OpenLabel   => Loc.T($"external-links.link.{_link.Key}.open");
    public string Host        => _link.Host;
    public string OpensText   => Loc.T("external-links.meta.opens", _link.Host);
    public MaterialIconKind Icon => _link.Icon;
    /// <summary>True when this link declares a sign-in route that opening must pass first
    /// — see <see cref="ExternalLink.ReauthRouteId"/>.</summary>
    public bool NeedsReauth   => _link.ReauthRouteId != null;
    public string OpenTooltip => Loc.T("external-links.open.tip", _link.Host);

    /// <summary>True when the browser could not be opened for this link.</summary>
    [ObservableProperty]
    private bool _openFailed;

    /// <summary>True while this link is being opened. Blocks a second open so a slow tap
    /// can't stack two sign-in windows.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    private bool _isOpening;

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private async Task Open()
    {
        // Set before the first await so CanOpen turns false at once and a second tap can't start
        // another open. The finally resets it even when sign-in is declined or throws.
        IsOpening = true;
        try
        {
            // One choke point: gate here, never per-link. A link that declares a route must
            // pass the sign-in check before it opens; every other link opens straight away.
            if (_link.ReauthRouteId is { } routeId &&
                !await Reauth.RequireAsync(routeId, Loc.T($"external-links.link.{_link.Key}.reauth"), false))
                return;

            // Recomputed on every attempt, so a later success clears an earlier failure. The toast
            // shows only when the browser actually opened.
            OpenFailed = !Browser.TryOpen(_link.Url);
            if (!OpenFailed) Toast.Show(Loc.T("external-links.opened", Title), ToastKind.Info);
        }
        finally { IsOpening = false; }
    }

    private bool CanOpen() => !IsOpening;

    /// <summary>Put the link's full URL on the clipboard.</summary>
    [RelayCommand]
    private async Task CopyLink()
    {
        // MainWindow is null outside a classic desktop lifetime. That case falls through to the
        // failure toast below.
        var window = (Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        try
        {
            if (window?.Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(_link.Url);
                Toast?.Show(Loc.T("external-links.copied"), ToastKind.Success);
                // Skips the failure toast; any other path, including a thrown exception, ends
                // there.
                return;
            }
        }
        catch (Exception ex) { Log.Warn($"external-links: copy failed: {ex.GetType().Name}"); }
        // No clipboard (truly headless or sandboxed): say so. Never fabricate a "copied".
        Toast?.Show(Loc.T("external-links.copy_failed"), ToastKind.Warning);
    }
}
