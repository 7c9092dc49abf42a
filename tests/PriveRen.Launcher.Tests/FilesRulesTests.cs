/*
 * Checks the client updater's rules against one-file web servers made per test, plus the stand's
 * own client list. The cases are a path outside the folder, a hash that never matches, a server
 * that ignores Range, filesToDelete.txt, and the steps a file check reports.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PriveRen.Launcher.Core.Exceptions;
using PriveRen.Launcher.Files;
using Xunit;

namespace PriveRen.Launcher.Tests;

public class FilesRulesTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a fresh empty folder; the client
    /// folder inside it starts absent.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private string Client => Path.Combine(_folder, "client");

    // A file server whose list names one file with the given path and hash.
    private static async Task<string> ServeOneFileAsync(string path, string hash, byte[] content, Action<HttpRequest> onFileRequest = null)
    {
        // Port 0 lets the system pick a free port; after StartAsync, Urls holds the address
        // actually bound.
        var server = WebApplication.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        server.Run(async context =>
        {
            if (context.Request.Path == "/files.json")
            {
                var updateInfo = new UpdateInfo { Version = "2", Servers = [$"http://{context.Request.Host}/"] };
                updateInfo.Files.Add(new UpdateFileInfo { Path = path, Hash = hash, Size = content.Length });
                await context.Response.WriteAsync(JsonSerializer.Serialize(updateInfo));
                return;
            }
            onFileRequest?.Invoke(context.Request);
            await context.Response.Body.WriteAsync(content);
        });
        await server.StartAsync();
        return server.Urls.First() + "/files.json";
    }

    private static Task<bool> UpdateAsync(string folder, string filesUrl) =>
        Stand.NewLauncher().Files.UpdateClientAsync(folder, filesUrl, new Progress<FilesProgress>());

    [Fact]
    public async Task AServerPathOutsideTheClientFolder_StopsTheUpdateBeforeAnythingIsWritten()
    {
        // The path climbs from client into the test folder itself, so the check that the whole
        // folder is empty also covers the spot where the file would land.
        var filesUrl = await ServeOneFileAsync("../outside.txt", "00", [1]);

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateAsync(Client, filesUrl));
        Assert.Empty(Directory.GetFiles(_folder, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task ADownloadWithAWrongHash_IsRetried_ThenFails()
    {
        var requests = 0;
        // Sixty-four zeros never match, so every download fails its check; four requests means the
        // first try plus three retries.
        var filesUrl = await ServeOneFileAsync("data.bin", new string('0', 64), [1, 2, 3], _ => Interlocked.Increment(ref requests));

        await Assert.ThrowsAsync<FileHashInvalidException>(() => UpdateAsync(Client, filesUrl));
        Assert.Equal(4, requests);
    }

    [Fact]
    public async Task AServerThatIgnoresRange_GetsTheFileWrittenFromTheStart()
    {
        var content = "the whole file"u8.ToArray();
        string range = null;
        var filesUrl = await ServeOneFileAsync("data.bin", Convert.ToHexStringLower(SHA256.HashData(content)), content, request => range = request.Headers.Range);
        Directory.CreateDirectory(Path.Combine(Client, ".ar-cache"));
        // A four-byte partial file in .ar-cache makes the updater ask for bytes=4-. The server
        // sends the whole file anyway, and the result must be exactly the content, with no XXXX in
        // front.
        File.WriteAllText(Path.Combine(Client, ".ar-cache/data.bin"), "XXXX");

        Assert.True(await UpdateAsync(Client, filesUrl));
        Assert.Equal("bytes=4-", range);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(Client, "data.bin")));
    }

    [Fact]
    public async Task FilesListedInFilesToDelete_AreRemovedOnTheNextUpdate()
    {
        Directory.CreateDirectory(Client);
        File.WriteAllText(Path.Combine(Client, "old.dat"), "left behind");
        File.WriteAllLines(Path.Combine(Client, "filesToDelete.txt"), ["old.dat"]);

        await UpdateAsync(Client, Stand.ClientList);

        Assert.False(File.Exists(Path.Combine(Client, "old.dat")));
        Assert.False(File.Exists(Path.Combine(Client, "filesToDelete.txt")));
    }

    [Fact]
    public async Task AFileCheck_ReportsTheStepsTheWindowReads()
    {
        await Stand.InstallAsync();
        var steps = new List<FilesProgress.Step>();

        // The steps are read only after the using block has disposed the progress.
        await using (var progress = new OrderedProgress<FilesProgress>(report => steps.Add(report.step)))
            await Stand.NewLauncher().Files.VerifyFilesAsync(Stand.Tera, Stand.ClientList, progress);

        Assert.Contains(FilesProgress.Step.CheckingFiles, steps);
        Assert.Equal(FilesProgress.Step.Finished, steps[^1]);
    }
}
