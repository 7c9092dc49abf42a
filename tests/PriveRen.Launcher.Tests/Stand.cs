/*
 * Builds one shared test setup per test run in a fresh temporary folder: the static constructor
 * copies the bundled data, starts the portal app on a loopback port, publishes its address through
 * environment variables, makes Root/Launcher the current directory and updates the launcher files
 * there. Tests then use the helpers to make launchers, log in and out, install or remove the
 * client in Root/TERA, open a headless HomeView and poll for states. Because all tests share one
 * portal, one current directory and one account.json, test parallelization is turned off.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PriveRen.Launcher.Core.Services;
using PriveRen.Launcher.Files;
using PriveRen.Launcher.GUI;
using PriveRen.Launcher.GUI.Views;
using PriveRen.Stubs.Portal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(PriveRen.Launcher.Tests.Stand))]

namespace PriveRen.Launcher.Tests;

/// <summary>
/// What the start script lays out: the portal stand-in on a free loopback port over a copy of its
/// data, the launcher's working folder run/Launcher (already holding the current launcher list)
/// and the game folder run/TERA beside it.
/// </summary>
public static class Stand
{
    public static readonly string Root = Directory.CreateTempSubdirectory("priveren-").FullName;
    public static readonly string Data = Path.Combine(Root, "portal");
    public static readonly string Tera = Path.Combine(Root, "TERA");
    public static readonly string ClientList;
    public static readonly string Url;

    static Stand()
    {
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data"), "*", SearchOption.AllDirectories))
        {
            // The layout under data is kept, so data/client/a.txt is copied to
            // Root/portal/client/a.txt.
            var copy = Path.Combine(Data, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        // A client file large enough for a download to be paused while it runs.
        File.WriteAllBytes(Path.Combine(Data, "client/S1Game/CookedPC/Textures.gpk"), new byte[1 << 20]);

        // Port 0 lets the system pick a free port, so the real address is only known after start
        // and is read from portal.Urls.
        var portal = PortalApp.Create(["--urls", "http://127.0.0.1:0", "--data", Data, "--tokenSeconds", "2", "--bytesPerSecond", "1048576", "--Logging:LogLevel:Default=Warning"]);
        // Running StartAsync on the thread pool before waiting keeps the blocking wait in the
        // static constructor from depending on the calling thread's context.
        Task.Run(() => portal.StartAsync()).Wait();
        Url = portal.Urls.First();
        ClientList = Url + "/api/download/clientfiles";
        Environment.SetEnvironmentVariable("PRIVEREN_URL", Url);
        Environment.SetEnvironmentVariable("PRIVEREN_RELAY", Url.Replace("http", "ws") + "/relay");
        // This must come before any launcher is made, since account.json is read and written by a
        // relative path and so lands in this folder.
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Root, "Launcher")).FullName;
        // Nothing in here may read this class's fields from another thread before it is initialized.
        var launcherFiles = NewLauncher().Files;
        var launcherList = Url + "/api/launcher";
        // The launcher files are updated into "." which is now Root/Launcher.
        Task.Run(() => launcherFiles.UpdateLauncherAsync(".", launcherList, new Progress<FilesProgress>())).Wait();
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static Core.Launcher NewLauncher(ServiceType serviceType = ServiceType.PriveRen) =>
        Core.Launcher.Create(serviceType, Url + "/", NullLogger<Core.Launcher>.Instance);

    /// <summary>
    /// The password is the same as the user name.
    /// </summary>
    public static Task LogInAsync(string user) => NewLauncher().AccountManager.LoginAsync(user + "@example.com", user);

    /// <summary>
    /// File.Delete does not throw on a missing file, so logging out twice is harmless;
    /// AccountData.Load then returns an empty account.
    /// </summary>
    public static void LogOut() => File.Delete("account.json");

    public static async Task InstallAsync()
    {
        await NewLauncher().Files.UpdateClientAsync(Tera, ClientList, new Progress<FilesProgress>());
        // The downloaded TERA.exe is given user read, write and execute rights so that
        // Process.Start can run it.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Path.Combine(Tera, "Binaries/TERA.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static void RemoveClient()
    {
        if (Directory.Exists(Tera))
            Directory.Delete(Tera, true);
    }

    public static (HomeView View, HomeViewModel Model) Open()
    {
        var view = new HomeView(NewLauncher(), NullLogger<HomeViewModel>.Instance);
        view.Show();
        return (view, (HomeViewModel) view.DataContext);
    }

    public static async Task Until(Func<bool> condition, string what, int seconds = 20)
    {
        // Polls every 50 ms until the condition holds or the deadline passes.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition() && DateTime.UtcNow < end;)
            await Task.Delay(50);
        // The condition is checked once more, so a state reached exactly at the deadline still
        // passes.
        Assert.True(condition(), "Waited for " + what);
    }

    /// <summary>Waits for the state that the client check after the login check sets.</summary>
    public static Task UntilChecked(HomeViewModel model, ActionOption state) =>
        Until(() => model.AccountName != "ACCOUNT_NAME" && model.SelectedAction == state, state + " after the client check");

    /// <summary>Waits for the popup, closes it with its OK button and returns its text.</summary>
    public static async Task<string> ClosePopupAsync(HomeView view)
    {
        await Until(() => view.ErrorPopup.PopupHost.IsVisible && view.ErrorPopup.OkBT.IsVisible, "a popup");
        var text = view.ErrorPopup.PopupContent.Text;
        view.ErrorPopup.OkBT.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        await Until(() => !view.ErrorPopup.PopupHost.IsVisible, "the popup to close");
        return text;
    }

    public static List<UpdateFileInfo> ServedClient() =>
        JsonSerializer.Deserialize<UpdateInfo>(new HttpClient().GetStringAsync(ClientList).Result).Files;

    public static async Task AssertClientMatchesAsync()
    {
        // Only files the portal lists are compared; extra local files are not checked.
        foreach (var file in ServedClient())
            Assert.Equal(file.Hash, await UpdateInfo.GetFileHash(Path.Combine(Tera, file.Path)));
    }
}
