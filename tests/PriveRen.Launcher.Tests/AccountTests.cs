/*
 * Runs the launcher's account manager against the stand's portal. A PriveRen login saved to
 * account.json must survive a new launcher and have its access token replaced after a wait. The
 * TeraApi service must pass on a refused password, keep a login across a new launcher with its ban
 * reason, and read the server list.
 */
using System.Text.Json;
using PriveRen.Launcher.Core.Exceptions;
using PriveRen.Launcher.Core.Services;
using PriveRen.Launcher.Core.Services.TeraApi;
using Xunit;

namespace PriveRen.Launcher.Tests;

public class AccountTests
{
    private static string AccessToken() =>
        JsonDocument.Parse(File.ReadAllText("account.json")).RootElement.GetProperty("AccessToken").GetProperty("Token").GetString();

    [Fact]
    public async Task Login_SurvivesARestart_AndAnExpiredAccessTokenIsRefreshed()
    {
        await Stand.LogInAsync("player");
        var firstToken = AccessToken();
        // The new launcher starts only after this wait; a changed token in account.json then shows
        // the saved access token was replaced rather than reused.
        await Task.Delay(2500);

        var accountManager = Stand.NewLauncher().AccountManager;

        Assert.True(await accountManager.IsLoggedInAsync());
        Assert.Equal("Player", accountManager.Name);
        Assert.NotEqual(firstToken, AccessToken());
    }

    [Fact]
    public async Task TeraApi_LogsIn_AndReadsTheServerList()
    {
        var launcher = Stand.NewLauncher(ServiceType.TeraApi);

        // The portal's refusal message reaches the exception unchanged.
        var refused = await Assert.ThrowsAsync<LoginException>(() => launcher.AccountManager.LoginAsync("player@example.com", "wrong"));
        Assert.Equal("Wrong username or password", refused.Message);

        await launcher.AccountManager.LoginAsync("banned@example.com", "banned");
        var restarted = Stand.NewLauncher(ServiceType.TeraApi).AccountManager;
        Assert.True(await restarted.IsLoggedInAsync());
        Assert.Equal("Cheating in battlegrounds", restarted.BanReason);

        var servers = await new Service(Stand.Url + "/", new TeraApiAccountData()).GetServerListAsync();
        Assert.Equal(["Stand-in", "Closed"], servers.Select(server => server.Name));
        Assert.Equal("localhost", servers[1].Host);
    }
}
