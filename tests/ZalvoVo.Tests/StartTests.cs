using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalvoVo.Desktop;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Features.Auth;
using ZalvoVo.Desktop.Features.SystemGates;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.ViewModels.Shell;

namespace ZalvoVo.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_without_a_stored_session_routes_to_sign_in()
    {
        Harness.InitApp();
        await Svc.Auth.SignOutAsync();
        var root = Harness.NewRoot();
        await root.StartAsync();
        Assert.Equal(AuthState.SignedOut, Svc.Auth.State);
        Assert.IsType<SignInViewModel>(root.Current);
    }

    /// <summary>Each root screen's view opens with no binding error.</summary>
    [AvaloniaFact]
    public void Root_screens_bind_without_errors()
    {
        Harness.InitApp();
        var screens = new ViewModelBase[]
        {
            new SplashViewModel(),
            new SignInViewModel(),
            new OfflineViewModel(),
            new SystemGateViewModel(GateKind.Maintenance),
            new RoleProblemViewModel(),
            new ZalvoVo.Desktop.Views.Shell.ShellViewModel(),
            new ZalvoVo.Desktop.Core.Security.ScreenLockPageViewModel(),
        };
        Harness.TakeBindingErrors();
        foreach (var vm in screens)
        {
            var window = new Window { Content = vm, Width = 1200, Height = 800 };
            window.Show();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.Close();
        }
        var errors = Harness.TakeBindingErrors();
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }
}
