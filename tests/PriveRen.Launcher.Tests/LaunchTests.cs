/*
 * Self-updates the launcher into an empty folder from the stand's launcher list. The first run
 * reports a change and writes notice.txt; a second run against the same list reports none.
 */
using PriveRen.Launcher.Files;
using Xunit;

namespace PriveRen.Launcher.Tests;

public class LaunchTests
{
    [Fact]
    public async Task SelfUpdate_TakesANewLauncherListOnce()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var files = Stand.NewLauncher().Files;

        Assert.True(await files.UpdateLauncherAsync(folder, Stand.Url + "/api/launcher", new Progress<FilesProgress>()));
        Assert.True(File.Exists(Path.Combine(folder, "notice.txt")));
        Assert.False(await files.UpdateLauncherAsync(folder, Stand.Url + "/api/launcher", new Progress<FilesProgress>()));
    }
}
