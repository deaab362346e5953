using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalvoVo.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    // Inside Features.*, bare Auth and People name namespaces; these members win over them.
    protected static Core.Auth.AuthService Auth => Core.Svc.Auth;
    protected static Core.Brokers.Broker People => Core.Svc.People;
    protected static Core.Brokers.Broker Manage => Core.Svc.Manage;
}
