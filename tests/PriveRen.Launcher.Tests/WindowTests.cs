/*
 * Drives the HomeView and its model headlessly through Stand. Each test sets up the saved login
 * and the installed client, opens a window and waits for the model to reach a state. It then calls
 * the model's commands or raises input, and checks the states, texts and files that follow. Some
 * tests add a file to the portal's served client and delete it in finally, since a changed file
 * changes the list's version for every later check.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using PriveRen.Launcher.GUI.Views;
using Xunit;

namespace PriveRen.Launcher.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public async Task Start_OpensBlurredOnTheLoginForm()
    {
        Stand.LogOut();
        var (view, model) = Stand.Open();

        await Stand.Until(() => model.SelectedAction == ActionOption.Login, "the login form");
        Assert.True(model.LoginWindowEnabled);
        // The main content is blurred while the login form is shown.
        Assert.IsType<ImmutableBlurEffect>(view.MainHost.Effect.ToImmutable());
        view.Close();
    }

    [AvaloniaFact]
    public async Task Login_ShowsTheAccountName_OrThePortalsMessage()
    {
        Stand.LogOut();
        Stand.RemoveClient();
        var (view, model) = Stand.Open();
        await Stand.Until(() => model.SelectedAction == ActionOption.Login, "the login form");

        async Task<string> RefusedAsync(string email, string password)
        {
            (view.EmailBox.Text, view.PwdBox.Text) = (email, password);
            await model.LoginAsync();
            return await Stand.ClosePopupAsync(view);
        }
        // An empty email is refused with the validation message, whatever the password.
        Assert.Equal("Please enter your email and password", await RefusedAsync("", "guest"));
        Assert.Equal("Wrong email or password", await RefusedAsync("guest@example.com", "wrong"));

        (view.EmailBox.Text, view.PwdBox.Text) = ("guest@example.com", "guest");
        await model.LoginAsync();
        // The account name is shown cut to 13 characters followed by three dots.
        Assert.Equal("GuestWithoutG...", model.AccountName);
        // With no client installed after a login, the action offers Install and the login form is
        // switched off.
        Assert.Equal(ActionOption.Install, model.SelectedAction);
        Assert.False(model.LoginWindowEnabled);
        view.Close();
    }

    [AvaloniaFact]
    public async Task Logout_ReturnsToTheLoginForm_AndARestartStaysLoggedOut()
    {
        await Stand.LogInAsync("player");
        var (view, model) = Stand.Open();
        // Either state passes, since the client check may or may not find the stand's client
        // installed.
        await Stand.Until(() => model.AccountName == "Player" && model.SelectedAction is ActionOption.Install or ActionOption.Ready, "the client check");

        model.Logout();

        Assert.Equal(ActionOption.Login, model.SelectedAction);
        Assert.True(model.LoginWindowEnabled);
        // A new launcher reading the saved login must find the logout there too.
        Assert.False(await Stand.NewLauncher().AccountManager.IsLoggedInAsync());
        view.Close();
    }

    [AvaloniaFact]
    public async Task CheckForUpdates_OffersInstallUpdateOrPlay()
    {
        await Stand.LogInAsync("player");
        Stand.RemoveClient();
        var (view, model) = Stand.Open();
        await Stand.Until(() => model.SelectedAction == ActionOption.Install, "Install");

        // The client is installed without the window's knowledge, so only a new check can move it
        // to Ready.
        await Stand.InstallAsync();
        model.CheckForUpdatesCommand();
        await Stand.UntilChecked(model, ActionOption.Ready);

        var patch = Path.Combine(Stand.Data, "client/S1Game/Patch.txt");
        // A new file in the served client folder changes the list's version and hashes, so the
        // next check finds an update.
        File.WriteAllText(patch, "new client file");
        try
        {
            model.CheckForUpdatesCommand();
            await Stand.Until(() => model.SelectedAction == ActionOption.Update, "Update");
            model.ActionButtonPressed();
            await Stand.Until(() => File.Exists(Path.Combine(Stand.Tera, "S1Game/Patch.txt")) && model.SelectedAction == ActionOption.Ready, "the update");
        }
        finally
        {
            File.Delete(patch);
        }
        view.Close();
    }

    [AvaloniaFact]
    public async Task Install_PausesAndResumes()
    {
        await Stand.LogInAsync("player");
        Stand.RemoveClient();
        var (view, model) = Stand.Open();
        await Stand.Until(() => model.SelectedAction == ActionOption.Install, "Install");

        model.ActionButtonPressed();
        // Waits until pausing is allowed and the progress text holds a slash, as it does during
        // the download.
        await Stand.Until(() => model.AllowProgressPause && model.ProgressText.Contains('/'), "the download");
        model.ResumePauseDownload();
        Assert.Equal("Resume", model.ActionButtonText);
        // Reads and reports already under way when the pause came may still land.
        await Task.Delay(1000);
        var pausedAt = model.ProgressValue;
        await Task.Delay(1000);
        // Progress sampled a second apart must not move, and a value below 100 shows the pause
        // came before the end.
        Assert.Equal(pausedAt, model.ProgressValue);
        Assert.True(pausedAt < 100);

        // Pressing the action button while paused resumes the download.
        model.ActionButtonPressed();
        await Stand.UntilChecked(model, ActionOption.Ready);
        await Stand.AssertClientMatchesAsync();
        view.Close();
    }

    [AvaloniaFact]
    public async Task Repair_RestoresTheClientAfterProceed_AndAClickAwayCancels()
    {
        await Stand.LogInAsync("player");
        await Stand.InstallAsync();
        var damaged = Path.Combine(Stand.Tera, "S1Game/Config/S1Engine.ini");
        var unknown = Path.Combine(Stand.Tera, "S1Game/unknown.txt");
        File.WriteAllText(damaged, "damaged");
        // A file absent from the list, which the repair must delete.
        File.WriteAllText(unknown, "not in the list");
        var (view, model) = Stand.Open();
        await Stand.UntilChecked(model, ActionOption.Ready);

        model.RepairClientAsync();
        await Stand.Until(() => view.ErrorPopup.PopupHost.IsVisible && view.ErrorPopup.YesBT.IsVisible, "the warning");
        // Raising Click on the warning's Yes button proceeds with the repair.
        view.ErrorPopup.YesBT.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        await Stand.Until(() => !File.Exists(unknown) && model.SelectedAction == ActionOption.Ready, "the repair");
        await Stand.AssertClientMatchesAsync();

        File.WriteAllText(damaged, "damaged");
        model.RepairClientAsync();
        await Stand.Until(() => view.ErrorPopup.PopupHost.IsVisible && view.ErrorPopup.YesBT.IsVisible, "the warning");
        // A click at this point, away from the warning, closes it and cancels the repair; a second
        // later the damaged file must still hold its text.
        view.MouseDown(new Avalonia.Point(20, 300), MouseButton.Left);
        view.MouseUp(new Avalonia.Point(20, 300), MouseButton.Left);
        await Stand.Until(() => !view.ErrorPopup.PopupHost.IsVisible, "the warning to close");
        await Task.Delay(1000);
        Assert.Equal("damaged", File.ReadAllText(damaged));
        view.Close();
    }

    [AvaloniaFact]
    public async Task Play_RunsTheGameUntilItExits_ButNotForABannedOrTicketlessAccount()
    {
        await Stand.InstallAsync();
        // The banned account is refused with its ban reason, and the guest, which has no ticket,
        // with the access message.
        foreach (var (user, refusal) in new[] { ("banned", "Banned: Cheating in battlegrounds"), ("guest", "You dont have access to the game at this moment") })
        {
            await Stand.LogInAsync(user);
            var (refusedView, refusedModel) = Stand.Open();
            await Stand.UntilChecked(refusedModel, ActionOption.Ready);
            refusedModel.ActionButtonPressed();
            Assert.Equal(refusal, await Stand.ClosePopupAsync(refusedView));
            refusedView.Close();
        }

        await Stand.LogInAsync("player");
        var (view, model) = Stand.Open();
        await Stand.UntilChecked(model, ActionOption.Ready);
        model.ActionButtonPressed();
        await Stand.Until(() => model.SelectedAction == ActionOption.Running, "the game");
        // Closing while the game runs is refused with a popup, and the model returns to Ready only
        // once the game exits.
        model.CloseCommand();
        Assert.Equal("Game is still running, please close it first.", await Stand.ClosePopupAsync(view));
        await Stand.Until(() => model.SelectedAction == ActionOption.Ready, "the game to exit");

        // A client update served since the last check: Play offers Update and starts no game.
        var patch = Path.Combine(Stand.Data, "client/S1Game/Patch.txt");
        File.WriteAllText(patch, "new client file");
        try
        {
            model.ActionButtonPressed();
            // Waits for the check to leave Ready, then half a second more for it to settle; Play
            // must end on Update without starting the game.
            await Stand.Until(() => model.SelectedAction != ActionOption.Ready, "the check before the start");
            await Task.Delay(500);
            Assert.Equal(ActionOption.Update, model.SelectedAction);
        }
        finally
        {
            File.Delete(patch);
        }
        view.Close();
    }
}
