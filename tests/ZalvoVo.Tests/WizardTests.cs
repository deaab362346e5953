/*
 * Tests the add-staff, add-parent and add-external wizards and the shell's guard against leaving
 * one. OpenAsync reuses the PeopleTests helpers to reach the people list, runs its AddCommand with
 * a wizard key and waits until the shell shows a page of the expected type. Each test then sets
 * properties and runs commands as a user would. Hints, errors, step flags and step reachability
 * are compared against Loc.T strings, so the assertions do not depend on the wording. Phone
 * parsing is tested on its own as an xUnit theory, without any UI.
 */
using Avalonia.Headless.XUnit;
using Xunit;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Features.People.List;
using ZalvoVo.Desktop.Features.Wizards.External;
using ZalvoVo.Desktop.Features.Wizards.Parent;
using ZalvoVo.Desktop.Features.Wizards.Staff;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

/// <summary>The rules the add-someone wizards rest on: validation, the step rail, Back, the leave guard.</summary>
public class WizardTests
{
    /// <summary>
    /// Also returns the shell, so tests can check navigation, dialogs and toasts around the wizard.
    /// </summary>
    private static async Task<(ShellViewModel Shell, T Wizard)> OpenAsync<T>(string key) where T : Desktop.ViewModels.PageViewModel
    {
        var (shell, list) = await PeopleTests.PeopleAsync();
        list.AddCommand.Execute(key);
        return (shell, await PeopleTests.PageAsync<T>(shell));
    }

    [AvaloniaFact]
    public async Task Add_staff_checks_name_and_email_and_keeps_the_rail_to_steps_earned()
    {
        var (_, w) = await OpenAsync<AddStaffViewModel>("add-staff");
        // Waits for the brand list to load, since later steps select from it.
        await Harness.WaitUntil(() => w.Brands.Count > 0);

        // A one-letter name gives the too_short hint and blocks Continue. Trying to jump ahead to
        // the Email step then leaves the wizard on Name, because the rail only opens steps already
        // earned.
        w.Name = "B";
        Assert.Equal(Loc.T("wizard-staff.name.too_short"), w.NameHint);
        Assert.False(w.CanContinue);
        w.Steps[AddStaffViewModel.EmailStep].GoCommand.Execute(null);
        Assert.True(w.IsNameStep);

        w.Name = "Bea Lund";
        await w.ContinueCommand.ExecuteAsync(null);
        w.Email = "bea@";
        Assert.Null(w.EmailError);
        w.Email = "bea@example.c";
        Assert.Equal(Loc.T("wizard-staff.email.invalid"), w.EmailError);
        // A personal domain, or a domain outside nursery.test, gives only a warning that names the
        // domain. Warnings do not block Continue, but errors do.
        w.Email = "bea@gmail.com";
        Assert.Equal(Loc.T("wizard-staff.email.personal", "gmail.com"), w.EmailWarning);
        w.Email = "bea@elsewhere.org";
        Assert.Equal(Loc.T("wizard-staff.email.domain_not_allowed", "elsewhere.org", "nursery.test"), w.EmailWarning);
        Assert.True(w.CanContinue);
        // Location stays unreachable because the steps between Email and Location have not been
        // passed yet.
        Assert.False(w.Steps[AddStaffViewModel.LocationStep].IsReachable);

        // Going back to Name keeps the typed email, which the rail shows as that step's summary.
        // Job can now be reached because Email is valid.
        w.StepBackCommand.Execute(null);
        Assert.True(w.IsNameStep);
        Assert.Equal("bea@elsewhere.org", w.Steps[AddStaffViewModel.EmailStep].Summary);
        w.Steps[AddStaffViewModel.JobStep].GoCommand.Execute(null);
        Assert.True(w.IsJobStep);
    }

    [AvaloniaFact]
    public async Task Add_staff_with_a_taken_email_returns_to_the_email_step()
    {
        var (_, w) = await OpenAsync<AddStaffViewModel>("add-staff");
        await Harness.WaitUntil(() => w.Brands.Count > 0);
        w.Name = "Sky Again";
        await w.ContinueCommand.ExecuteAsync(null);
        w.Email = "STAFF@nursery.test";
        // The first Continue passes the email step and the second passes the next step, before
        // brand and location are chosen.
        await w.ContinueCommand.ExecuteAsync(null);
        await w.ContinueCommand.ExecuteAsync(null);
        w.SelectedBrand = w.Brands[0];
        await Harness.WaitUntil(() => w.Locations.Count > 0);
        await w.ContinueCommand.ExecuteAsync(null);
        w.SelectedLocation = w.Locations[0];
        await w.ContinueCommand.ExecuteAsync(null);
        await Task.Delay(400);
        await w.ContinueCommand.ExecuteAsync(null);

        // Creation is refused. Created stays null and the wizard returns to the email step with
        // the conflict error. Continue stays blocked until the address changes.
        Assert.Null(w.Created);
        Assert.True(w.IsEmailStep);
        Assert.Equal(Loc.T("wizard-staff.email.conflict"), w.EmailError);
        Assert.False(w.CanContinue);
        w.Email = "sky.again@nursery.test";
        Assert.True(w.CanContinue);
    }

    /// <summary>
    /// Each row gives the typed text, the expected kind and the E.164 result. For example, "07700
    /// 900123" loses its trunk 0 and gains +44 to give +447700900123. "0044 (0)7700-900123" drops
    /// the (0) and reaches the same number. "07700 9001" is too short and is invalid. Whitespace
    /// counts as empty, not invalid.
    /// </summary>
    [Theory]
    [InlineData("07700 900123", PhoneKind.UkMobile, "+447700900123")]
    [InlineData("0044 (0)7700-900123", PhoneKind.UkMobile, "+447700900123")]
    [InlineData("447700900123", PhoneKind.UkMobile, "+447700900123")]
    [InlineData("020 7946 0018", PhoneKind.UkOther, "+442079460018")]
    [InlineData("+33 6 12 34 56 78", PhoneKind.International, "+33612345678")]
    [InlineData("07700 9001", PhoneKind.Invalid, null)]
    [InlineData("call me", PhoneKind.Invalid, null)]
    [InlineData("  ", PhoneKind.Empty, null)]
    public void Uk_phone_numbers_become_E164(string typed, PhoneKind kind, string? e164)
    {
        var parsed = UkPhone.Parse(typed);
        Assert.Equal(kind, parsed.Kind);
        Assert.Equal(e164, parsed.E164);
    }

    [AvaloniaFact]
    public async Task Add_parent_shows_what_is_wrong_only_once_asked()
    {
        var (_, w) = await OpenAsync<ParentWizardViewModel>("add-parent");
        // An invalid email stays silent until the field is marked as touched.
        w.Email = "x";
        Assert.Null(w.EmailError);
        w.Touch("email");
        Assert.Equal(Loc.T("wizard-parent.email.error"), w.EmailError);

        // The first step is Details. Next with invalid fields stays there and shows every error at
        // once.
        await w.NextCommand.ExecuteAsync(null);
        Assert.True(w.IsDetailsStep);
        Assert.Equal(Loc.T("wizard-parent.name.error"), w.NameError);
        Assert.Equal(Loc.T("wizard-parent.phone.required"), w.PhoneError);

        // A landline is accepted with a warning showing its E.164 form. A mobile number is echoed
        // back spaced as +44 7700 900123.
        w.Phone = "020 7946 0018";
        Assert.True(w.PhoneHintIsWarn);
        Assert.Equal(Loc.T("wizard-parent.phone.landline", "+442079460018"), w.PhoneHint);
        w.Phone = "07700900123";
        Assert.Equal(Loc.T("wizard-parent.phone.saved_as", "+44 7700 900123"), w.PhoneHint);
        w.Name = "Ann Lee";
        w.Email = "ann.lee@example.org";
        // With name, email and phone valid, rail step 2 (Brand) opens. Back from Brand lands on
        // step 1 (Children), whose Back label is the plain one.
        Assert.True(w.Steps[2].IsReachable);
        w.Steps[2].GoCommand.Execute(null);
        Assert.True(w.IsBrandStep);
        await w.BackCommand.ExecuteAsync(null);
        Assert.True(w.IsChildrenStep);
        Assert.Equal(Loc.T("wizard-parent.back"), w.BackText);
    }

    [AvaloniaFact]
    public async Task Add_external_asks_for_a_brand_and_drops_children_of_another_brand()
    {
        var (_, w) = await OpenAsync<AddExternalViewModel>("add-external");
        // Next with empty details stays on Details and reports the missing name.
        await w.NextCommand.ExecuteAsync(null);
        Assert.True(w.IsDetailsStep);
        Assert.Equal(Loc.T("wizard-external.details.name_required"), w.NameError);

        w.FullName = "Kim Moss";
        w.Email = "kim.moss@example.org";
        await w.NextCommand.ExecuteAsync(null);
        w.Rail[3].JumpCommand.Execute(null);
        Assert.True(w.IsBrandStep);
        // Next on the Brand step with no brand chosen shows the brand-required message instead of
        // moving on.
        await w.NextCommand.ExecuteAsync(null);
        Assert.True(w.ShowBrandRequired);

        w.Brands.Single(b => b.Name == "Little Acorns").SelectCommand.Execute(null);
        await w.NextCommand.ExecuteAsync(null);
        // Waits until the first child search has finished, so that Results holds its rows.
        await Harness.WaitUntil(() => w.SearchedOnce && !w.IsSearching);
        w.Results.Single(r => r.Name == "Mia Patel").ToggleCommand.Execute(null);
        w.StepBackCommand.Execute(null);
        // Switching to another brand removes the chosen child, who belongs to Little Acorns, and
        // names that child in a note.
        w.Brands.Single(b => b.Name == "Bright Meadows").SelectCommand.Execute(null);
        Assert.Equal(Loc.T("wizard-external.children.removed_one", "Mia Patel"), w.RemovedNote);
        Assert.False(w.HasSelected);
    }

    [AvaloniaFact]
    public async Task Leaving_a_wizard_half_way_asks_first_and_never_while_creating()
    {
        var (shell, w) = await OpenAsync<ParentWizardViewModel>("add-parent");
        w.Name = "Half Way";

        // With a name typed, leaving asks first. Cancel keeps the same wizard, and RunJobs lets
        // the cancel take effect before the check.
        shell.GoTo("people");
        await Harness.WaitUntil(() => shell.Dialog is not null);
        shell.Dialog!.CancelCommand.Execute(null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Same(w, shell.CurrentPage);

        // While the wizard is busy, leaving shows a toast instead of a dialog, and the wizard
        // stays on screen.
        w.IsBusy = true;
        shell.GoTo("people");
        await Harness.WaitUntil(() => shell.Toasts.Count > 0);
        Assert.Null(shell.Dialog);
        Assert.Same(w, shell.CurrentPage);
        w.IsBusy = false;

        // Back asks the same question, and confirming it returns to the people list.
        await w.BackCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => shell.Dialog is not null);
        shell.Dialog!.ConfirmCommand.Execute(null);
        await PeopleTests.PageAsync<PeopleListViewModel>(shell);

        // nothing typed: no question
        var list = (PeopleListViewModel)shell.CurrentPage!;
        list.AddCommand.Execute("add-staff");
        var staff = await PeopleTests.PageAsync<AddStaffViewModel>(shell);
        shell.Back();
        await Harness.WaitUntil(() => ReferenceEquals(shell.CurrentPage, list));
        Assert.Null(shell.Dialog);
    }
}
