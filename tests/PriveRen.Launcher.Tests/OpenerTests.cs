/*
 * Checks, on Linux, what the window hands to outside programs by reading back the lines the fake
 * opener appends. The constructor rewrites the script, deletes the record and puts its folder
 * first on PATH, so each test sees only its own opens. Dispose restores the earlier PATH.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using PriveRen.Launcher.GUI.Views;
using Xunit;

namespace PriveRen.Launcher.Tests;

/// <summary>
/// The menus' openers and the browser sign-in, with the desktop's opener (xdg-open) replaced, first
/// on PATH, by a script that records what it was given.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class OpenerTests : IDisposable
{
    /// <summary>
    /// Shared by all instances, under Stand.Root; the fake opener and its record file live here.
    /// </summary>
    private static readonly string Bin = Directory.CreateDirectory(Path.Combine(Stand.Root, "bin")).FullName;
    private static readonly string Record = Path.Combine(Bin, "opened.txt");
    /// <summary>
    /// Field initializers run before the constructor body, so this holds PATH without Bin, the
    /// value Dispose puts back.
    /// </summary>
    private readonly string _path = Environment.GetEnvironmentVariable("PATH");

    public OpenerTests()
    {
        // Each argument given to the opener is appended to the record on its own line.
        WriteScript(Path.Combine(Bin, "xdg-open"), $"printf '%s\\n' \"$@\" >> '{Record}'");
        File.Delete(Record);
        Environment.SetEnvironmentVariable("PATH", Bin + Path.PathSeparator + _path);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);

    private static string[] Opened() => File.Exists(Record) ? File.ReadAllLines(Record) : [];

    private static void WriteScript(string path, string line)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + line + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    // What a click on the menu's button runs: its bound command with its parameter.
    private static void Click(Border menu, string content)
    {
        // Single throws when no button, or more than one, carries this text, so a renamed or
        // duplicated entry fails the test.
        var button = menu.GetLogicalDescendants().OfType<Button>().Single(button => (string) button.Content == content);
        button.Command.Execute(button.CommandParameter);
    }

    [AvaloniaFact]
    public async Task Menus_OpenTheToolboxTheGameFolderAndTheWebsite()
    {
        // Nothing else lays out the toolbox in the stand's fresh folder.
        var toolbox = Path.Combine(Stand.Root, "Toolbox/Binaries");
        await Stand.LogInAsync("player");
        var (view, model) = Stand.Open();
        await Stand.Until(() => model.AccountName == "Player" && model.SelectedAction is ActionOption.Install or ActionOption.Ready, "the client check");

        Click(view.OptionsPopup, "Open toolbox");
        // With no toolbox folder yet, the command only shows this message.
        Assert.Equal("Toolbox Proxy was not found!", await Stand.ClosePopupAsync(view));

        Directory.CreateDirectory(toolbox);
        // A shell script named TR.exe that creates a file called ran beside itself, so that file's
        // appearance proves the launcher ran it.
        WriteScript(Path.Combine(toolbox, "TR.exe"), "touch \"$(dirname \"$0\")/ran\"");
        Click(view.OptionsPopup, "Open toolbox");
        await Stand.Until(() => File.Exists(Path.Combine(toolbox, "ran")), "the toolbox");

        Click(view.OptionsPopup, "Open game folder");
        await Stand.Until(() => Opened().Length == 1, "the game folder");
        Click(view.AccountPopup, "Account website");
        await Stand.Until(() => Opened().Length == 2, "the website");
        Assert.Equal([Stand.Tera, Stand.Url], Opened());
        view.Close();
    }

    [AvaloniaFact]
    public async Task Login_AfterThreeWrongPasswords_FinishesThroughTheBrowser()
    {
        Stand.LogOut();
        Stand.RemoveClient();
        var (view, model) = Stand.Open();
        await Stand.Until(() => model.SelectedAction == ActionOption.Login, "the login form");

        (view.EmailBox.Text, view.PwdBox.Text) = ("player@example.com", "wrong");
        // Three refused logins for one email reach the portal's limit, so the next attempt, even
        // with the right password, has to go through the browser sign-in.
        for (var i = 0; i < 3; i++)
        {
            await model.LoginAsync();
            Assert.Equal("Wrong email or password", await Stand.ClosePopupAsync(view));
        }
        view.PwdBox.Text = "player";
        // Not awaited yet: this login can finish only once the code is approved.
        var login = model.LoginAsync();
        await Stand.Until(() => Opened().Length == 1, "the browser sign-in");
        var page = Opened()[0];
        Assert.Matches("^" + System.Text.RegularExpressions.Regex.Escape(Stand.Url) + "/Login/Launcher/[0-9A-F]+$", page);

        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "player@example.com", ["password"] = "player" });
        // Posting the form does what the user would do in the browser: it approves the code for
        // this account.
        Assert.Contains("Approved", await (await new HttpClient().PostAsync(page, form)).Content.ReadAsStringAsync());
        await login.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal("Player", model.AccountName);
        Assert.Equal(ActionOption.Install, model.SelectedAction);
        view.Close();
    }
}
