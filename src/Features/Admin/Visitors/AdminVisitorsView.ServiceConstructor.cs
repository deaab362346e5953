/*
 * Builds the visitors admin view from injected navigation and authentication services, with a view
 * model as its data context.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalvoVo.Desktop.Core.Authentication;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Services.Navigation;

namespace ZalvoVo.Desktop.Features.Admin.Visitors;

public partial class AdminVisitorsView : UserControl
{
    public AdminVisitorsView(INavigationService navigationService, IAuthenticationService authenticationService)
    {
        InitializeComponent();
        // Tunnel routing lets OnKeyDown see key presses before child controls handle them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        var vm = new AdminVisitorsViewModel(navigationService, authenticationService);
        DataContext = vm;
        // Loading starts without being awaited, so the constructor returns before the data
        // arrives.
        _ = vm.LoadAsync();
    }
}
