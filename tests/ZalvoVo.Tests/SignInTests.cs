using Avalonia.Headless.XUnit;
using Xunit;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Features.Auth;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

public class SignInTests
{
    [AvaloniaFact]
    public async Task Parent_signs_in_with_password_and_lands_in_the_shell()
    {
        Harness.InitApp();
        await Svc.Auth.SignOutAsync();
        var root = new RootViewModel();
        await root.StartAsync();
        var signIn = Assert.IsType<SignInViewModel>(root.Current);

        signIn.Entry.Email = "parent@nursery.test";
        signIn.Entry.Password = "parent-pass";
        await signIn.Entry.SignInCommand.ExecuteAsync(null);

        await Harness.WaitUntil(() => root.Current is ShellViewModel);
        var shell = (ShellViewModel)root.Current;
        Assert.Equal(AuthState.SignedIn, Svc.Auth.State);
        Assert.Contains("parent", Svc.Auth.Roles);
        Assert.False(string.IsNullOrEmpty(shell.UserName));
    }
}
