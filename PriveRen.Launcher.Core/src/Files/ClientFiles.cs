/*
 * Keeps a game client folder in line with a JSON file list on a server. It compares the remote and
 * local files.json versions, hash-checks local files, downloads changed ones into a hidden cache
 * folder and moves them into place, deletes files that left the list, and finally writes the
 * server list as the new local files.json. UpdateClientAsync drives this whole path;
 * VerifyFilesAsync first rebuilds the local list from disk and then calls it. Files that cannot be
 * removed are appended to filesToDelete.txt and retried at the start of the next update.
 * DownloadAsync resumes a partly written cache file with an HTTP Range request.
 */
using System;
using System.Linq;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

using Microsoft.Extensions.Logging;

using PriveRen.Launcher.Files;
using PriveRen.Launcher.Core.Exceptions;

using Process = System.Diagnostics.Process;

namespace PriveRen.Launcher.Core.Files
{
    internal class ClientFiles : IClientFiles
    {
        /// <summary>
        /// One client per instance, shared by the file-list request and every concurrent file
        /// download.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<Launcher> _logger;
        /// <summary>
        /// Compared against Process.ProcessName, which has no extension, so this is the bare name.
        /// </summary>
        private static readonly string _teraProcessName = "TERA";
        /// <summary>
        /// Relative to the base directory; the full path built from it is matched exactly against
        /// running processes' image paths.
        /// </summary>
        private static readonly string _teraExeFile = "Binaries/TERA.exe";
        /// <summary>
        /// Its presence alone is what IsInstalled treats as an installed client.
        /// </summary>
        private static readonly string _updateInfoFile = "files.json";
        /// <summary>
        /// Holds one path per line. Relative paths come from the stale-file step; full paths come
        /// from renamed .old files.
        /// </summary>
        private static readonly string _filesToDeleteFile = "filesToDelete.txt";
        /// <summary>
        /// Downloads land here first and are moved into the client folder only after a full
        /// transfer.
        /// </summary>
        private static readonly string _cacheDirName = ".ar-cache";

        /// <summary>
        /// With a zero module handle this returns the path of the process's main executable, or 0
        /// on failure.
        /// </summary>
        [DllImport("psapi.dll")]
        private static extern uint GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, [Out] StringBuilder lpBaseName, [In][MarshalAs(UnmanagedType.U4)] int nSize);

        public ClientFiles(ILogger<Launcher> logger)
        {
            _httpClient = new HttpClient();
            _logger = logger;
        }

        /// <summary>
        /// Only checks that files.json exists; no file contents are inspected.
        /// </summary>
        public bool IsInstalled(string baseDirectory) =>
            File.Exists(Path.Combine(baseDirectory, _updateInfoFile));

        /// <summary>
        /// Any difference in the version strings counts as an update, whichever side is newer;
        /// there is no ordering of versions.
        /// </summary>
        public async Task<bool> IsUpdateAvailableAsync(string baseDirectory, string filesUrl) =>
            (await GetUpdateInfoAsync(filesUrl).ConfigureAwait(false))
                .Version != (await GetLocalUpdateInfoAsync(baseDirectory).ConfigureAwait(false)).Version;

        // The launcher's own folder is updated like the client's, from its own file list.
        public Task<bool> UpdateLauncherAsync(string baseDirectory, string filesUrl, IProgress<FilesProgress> progress, AsyncManualResetEvent manualResetEvent = null) =>
            UpdateClientAsync(baseDirectory, filesUrl, progress, manualResetEvent);

        /// <summary>
        /// Returns false when versions match and nothing was done, true after a full update. It
        /// throws if the client is running, a path escapes the folder, or a download fails for
        /// good. Files.json is written only as the last step, so an interrupted run leaves the old
        /// version in place and the next call tries again.
        /// </summary>
        public async Task<bool> UpdateClientAsync(string baseDirectory, string filesUrl, IProgress<FilesProgress> progress, AsyncManualResetEvent manualResetEvent = null)
        {
            // The cache location depends on the process's current directory, not on baseDirectory.
            var cacheDir = Environment.CurrentDirectory.Contains("OneDrive") // Fix update in OneDrive folder
                ? Path.Combine(Path.GetTempPath(), _cacheDirName)
                : Path.Combine(baseDirectory, _cacheDirName);
            // A cache folder left over means an earlier run stopped before its cleanup, so some
            // files may already hold new content while files.json still lists old hashes.
            var hadCacheDir = Directory.Exists(cacheDir);

            Directory.CreateDirectory(cacheDir).Attributes |= FileAttributes.Hidden;

            var filesToDeleteFile = Path.Combine(baseDirectory, _filesToDeleteFile);
            if (File.Exists(filesToDeleteFile))
            {
                // Entries are removed as they succeed. The index only moves past entries that
                // fail, so each entry is tried once per call.
                var pendingFiles = File.ReadAllLines(filesToDeleteFile).ToList();
                for (var i = 0; i < pendingFiles.Count;)
                {
                    try
                    {
                        // An entry failing the containment check is dropped without deleting
                        // anything. A full path from the rename step passes through Path.Combine
                        // unchanged and is checked as it stands.
                        if (IsInsideDirectory(baseDirectory, pendingFiles[i]))
                            File.Delete(Path.Combine(baseDirectory, pendingFiles[i]));
                    }
                    catch (DirectoryNotFoundException) { }
                    // we don't need to try deleting file multiple times per launcher launch
                    catch
                    {
                        i++;
                        continue;
                    }

                    pendingFiles.RemoveAt(i);
                }
                // Example: ["a.old", "b.old"] with a.old still locked leaves ["a.old"] rewritten,
                // while an empty list removes the file.
                if (pendingFiles.Count == 0)
                {
                    File.Delete(filesToDeleteFile);
                }
                else File.WriteAllLines(filesToDeleteFile, pendingFiles);
            }

            progress.Report(new FilesProgress {
                step = FilesProgress.Step.CheckingForUpdate,
                current = 0L,
                total = 1L
            });

            // Both lists are loaded before any work so one comparison decides whether to stop
            // early.
            var updateInfo = await GetUpdateInfoAsync(filesUrl).ConfigureAwait(false);
            var localInfo = await GetLocalUpdateInfoAsync(baseDirectory).ConfigureAwait(false);
            // Equal version strings skip all file checks, so a damaged install is only repaired by
            // VerifyFilesAsync, which rebuilds files.json first.
            if (updateInfo.Version == localInfo.Version)
            {
                // Reported so listeners see the check end even when nothing changes.
                progress.Report(new FilesProgress {
                    step = FilesProgress.Step.Finished,
                    current = 1L,
                    total = 1L
                });

                // delete cache folder if exist to avoid unused updates downloaded if server has no new update at all
                if (Directory.Exists(cacheDir))
                    Directory.Delete(cacheDir, true);

                return false;
            }

            // check if client is running
            var exePath = Path.GetFullPath(Path.Combine(baseDirectory, _teraExeFile));
            // Only processes whose executable path equals this client's TERA.exe block the update;
            // another install's TERA process is ignored.
            foreach (var process in Process.GetProcesses())
            {
                if (process.ProcessName != _teraProcessName)
                    continue;

                var fileNameBuffer = new StringBuilder(4096);

                try
                {
                    // Processes whose handle or path cannot be read are skipped rather than
                    // treated as running.
                    if (GetModuleFileNameEx(process.Handle, IntPtr.Zero, fileNameBuffer, 4096) == 0)
                        continue;
                }
                catch (Exception)
                {
                    continue;
                }

                if (fileNameBuffer.ToString() == exePath)
                    throw new ClientRunningException();
            }

            // check update
            var filesToDownload = new ConcurrentBag<UpdateFileInfo>();
            {
                // Files here exist on disk and must be hashed to decide. Files already known to
                // need a fresh copy go straight to filesToDownload.
                var filesToUpdate = new List<UpdateFileInfo>();

                foreach (var file in updateInfo.Files)
                {
                    // Each server path must stay inside both the client folder and the cache,
                    // since it is combined with each of them later.
                    if (!IsInsideDirectory(baseDirectory, file.Path) || !IsInsideDirectory(cacheDir, file.Path))
                        throw new InvalidDataException($"File path {file.Path} is outside the client directory");

                    var localFileInfo = localInfo.Files.Find(f => f.Path == file.Path);
                    // Not recorded locally: a file already on disk is hash-checked; a missing one
                    // is downloaded.
                    if (localFileInfo == null)
                    {
                        var currentFilePath = Path.Combine(baseDirectory, file.Path);
                        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                        {
                            currentFilePath = currentFilePath.Replace('\\', '/');
                        }
                        if (File.Exists(currentFilePath) == false)
                        {
                            filesToDownload.Add(file);
                        }
                        else
                            filesToUpdate.Add(file);
                    }
                    else if (localFileInfo.Hash != file.Hash)
                    {
                        // With a leftover cache, the file on disk may already be the new version
                        // from the stopped run, so it is hashed instead of downloaded again.
                        if (hadCacheDir)
                        {
                            var currentFilePath = Path.Combine(baseDirectory, file.Path);
                            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                            {
                                currentFilePath = currentFilePath.Replace('\\', '/');
                            }
                            if (File.Exists(currentFilePath) == false)
                            {
                                filesToDownload.Add(file);
                            }
                            else
                                filesToUpdate.Add(file);
                        }
                        else
                            filesToDownload.Add(file);
                    }
                }

                // Caps concurrent hashing at half the processors, at least one. For example, 8
                // processors give 4 and 1 processor gives 1.
                var semaphoreLimit = Math.Max(Environment.ProcessorCount / 2, 1);
                using var semaphore = new SemaphoreSlim(semaphoreLimit, semaphoreLimit);

                var bytesProcessed = 0L;
                // The progress total counts only files that go through hashing, not those queued
                // directly for download.
                var bytesCount = filesToUpdate.Sum(file => file.Size);

                var updateTasks = filesToUpdate.Select(async file =>
                {
                    await semaphore.WaitAsync().ConfigureAwait(false);

                    try
                    {
                        var currentFilePath = Path.Combine(baseDirectory, file.Path);

                        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                            currentFilePath = currentFilePath.Replace('\\', '/');

                        // check for incomplete downloads first
                        if (new FileInfo(currentFilePath).Length != file.Size)
                        {
                            filesToDownload.Add(file);
                            return;
                        }

                        var hash = await UpdateInfo.GetFileHash(currentFilePath, async bytes =>
                        {
                            // Several hashing tasks add to the same counter, so the add is atomic
                            // and the report uses the running total.
                            Interlocked.Add(ref bytesProcessed, bytes);

                            progress.Report(new FilesProgress {
                                step = FilesProgress.Step.CheckingFiles,
                                current = bytesProcessed,
                                total = bytesCount
                            });

                            if (manualResetEvent != null)
                                await manualResetEvent.WaitAsync().ConfigureAwait(false);
                        }, CancellationToken.None).ConfigureAwait(false);

                        if (hash != file.Hash)
                            filesToDownload.Add(file);
                    }
                    finally
                    {
                        // Released in finally so an early return or a hash failure still frees the
                        // slot for the next file.
                        semaphore.Release();
                    }
                });

                await Task.WhenAll(updateTasks).ConfigureAwait(false);
            }

            var bytesDownloaded = 0L;
            // Sizes come from the server list, so the total is the full size even when partial
            // cache files make resumed downloads report fewer new bytes.
            var bytesToDownload = filesToDownload.Sum(file => file.Size);
            var cts = new CancellationTokenSource();
            var lockedFiles = new ConcurrentBag<string>();

            // Two slots with one permit each allow at most one download started from each end of
            // the size order at a time.
            var largeFileSemaphore = new SemaphoreSlim(1, 1);
            var smallFileSemaphore = new SemaphoreSlim(1, 1);

            // Sorted by size ascending so the large slot takes from the end and the small slot
            // from the front. For sizes [1, 5, 9], the first two picks are 9 and 1, and 5 goes to
            // whichever slot frees first.
            var filesLeftToDownload = new LinkedList<UpdateFileInfo>(filesToDownload.OrderBy(file => file.Size));
            var serverIndex = 0;

            try
            {
                Task largeFileSlotTask = null, smallFileSlotTask = null;
                var tasks = new Queue<Task>();

                while (true)
                {
                    // Set by a download task that gave up. Awaiting the queued tasks rethrows that
                    // task's exception out of the loop.
                    if (cts.IsCancellationRequested)
                    {
                        await Task.WhenAll(tasks).ConfigureAwait(false);
                        break;
                    }

                    if (filesLeftToDownload.Count == 0)
                    {
                        // Every remaining download is awaited before the final slot waits, which
                        // finish once those downloads release their semaphores.
                        while (tasks.Count > 0)
                            await tasks.Dequeue().ConfigureAwait(false);

                        if (largeFileSlotTask != null)
                            await largeFileSlotTask;
                        if (smallFileSlotTask != null)
                            await smallFileSlotTask;

                        break;
                    }

                    // A slot wait is started only once and kept until its slot is used, so a
                    // permit taken but not yet used is not requested twice.
                    largeFileSlotTask ??= largeFileSemaphore.WaitAsync();
                    smallFileSlotTask ??= smallFileSemaphore.WaitAsync();

                    var loadTask = await Task.WhenAny(largeFileSlotTask, smallFileSlotTask).ConfigureAwait(false);
                    // Awaiting the finished slot task surfaces any error from the wait itself.
                    await loadTask;

                    // Finished tasks are collected from the front only, in queue order, so their
                    // errors surface early. On the first failure the rest are awaited, and both
                    // errors are thrown together if another fails too.
                    while (tasks.Count > 0 && tasks.Peek().IsCompleted)
                    {
                        try
                        {
                            await tasks.Dequeue().ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            try
                            {
                                await Task.WhenAll(tasks).ConfigureAwait(false);
                            }
                            catch (Exception exception2)
                            {
                                throw new AggregateException(exception, exception2);
                            }
                            throw;
                        }
                    }

                    // The index is advanced before use, so the first file goes to server 1. With
                    // three servers the order is 1, 2, 0, 1, and so on. An empty server list makes
                    // the modulo throw.
                    serverIndex = (serverIndex + 1) % updateInfo.Servers.Count;
                    var baseUrl = updateInfo.Servers[serverIndex];

                    UpdateFileInfo file;
                    SemaphoreSlim semaphore;

                    // The slot that became free decides which end of the size-ordered list is
                    // taken: largeFileSemaphore takes Last (largest), smallFileSemaphore takes
                    // First (smallest).
                    if (loadTask == largeFileSlotTask)
                    {
                        file = filesLeftToDownload.Last.Value;
                        semaphore = largeFileSemaphore;
                        filesLeftToDownload.RemoveLast();
                        largeFileSlotTask = null;
                    }
                    else
                    {
                        file = filesLeftToDownload.First.Value;
                        semaphore = smallFileSemaphore;
                        filesLeftToDownload.RemoveFirst();
                        smallFileSlotTask = null;
                    }

                    // The cache file keeps the same relative path as the target, so interrupted
                    // downloads can be found and resumed on a later run.
                    var downloadPath = Path.Combine(cacheDir, file.Path);

                    if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                        downloadPath = downloadPath.Replace('\\', '/');

                    var directoryName = Path.GetDirectoryName(downloadPath);
                    if (!string.IsNullOrEmpty(directoryName))
                        Directory.CreateDirectory(directoryName);

                    tasks.Enqueue(Task.Run(async () =>
                    {
                        var isSemaphoreReleased = false;
                        // Three retries after the first try, so up to four attempts per file.
                        var maxRetries = 3;

                        while (true)
                        {
                            // check for manualReset
                            if (manualResetEvent != null)
                                await manualResetEvent.WaitAsync().ConfigureAwait(false);

                            // reset progress for current file in case we had to retry
                            var currentFileBytesCopied = 0L;

                            try
                            {
                                var filePath = Path.Combine(baseDirectory, file.Path);

                                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                                    filePath = filePath.Replace('\\', '/');

                                var fileDir = Path.GetDirectoryName(filePath);
                                if (!string.IsNullOrEmpty(fileDir))
                                    Directory.CreateDirectory(fileDir);

                                // OpenOrCreate keeps any bytes from an earlier attempt or run,
                                // which DownloadAsync resumes from.
                                using (var fileStream = File.Open(downloadPath, FileMode.OpenOrCreate))
                                {
                                    // A leftover that is already full length or longer is cleared
                                    // and fetched again from zero rather than resumed past its
                                    // end.
                                    if (fileStream.Length >= file.Size)
                                        fileStream.SetLength(0);

                                    // Reports are handled one at a time, and all of them before the
                                    // block ends, so a retry subtracts this attempt's whole sum.
                                    await using var fileProgress = new OrderedProgress<long>(bytesCopied =>
                                    {
                                        // DownloadAsync reports -1 when reading the response
                                        // fails; it is shown as an error step, not counted as
                                        // bytes.
                                        if (bytesCopied < 0)
                                        {
                                            progress.Report(new FilesProgress
                                            {
                                                step = FilesProgress.Step.Error,
                                            });
                                        }
                                        else
                                        {
                                            progress.Report(new FilesProgress
                                            {
                                                step = FilesProgress.Step.Downloading,
                                                current = Interlocked.Add(ref bytesDownloaded, bytesCopied),
                                                total = bytesToDownload
                                            });
                                        }
                                        currentFileBytesCopied += bytesCopied;
                                    });

                                    await DownloadAsync(fileStream, $"{baseUrl}{file.Path}", fileProgress, manualResetEvent).ConfigureAwait(false);
                                }

                                // The slot is freed as soon as the transfer ends, before the move
                                // and hash, so the next file for this slot can start downloading
                                // meanwhile.
                                if (!isSemaphoreReleased)
                                {
                                    semaphore.Release();
                                    isSemaphoreReleased = true;
                                }

                                if (File.Exists(filePath))
                                {
                                    try
                                    {
                                        // A file that cannot be deleted, for example because it is
                                        // in use, is renamed aside instead. The rename target
                                        // counts up: if x.old exists, x.old0 is tried, then
                                        // x.old1.
                                        File.Delete(filePath);
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        var newPath = filePath + ".old";
                                        var tries = 0;

                                        while (File.Exists(newPath))
                                            newPath = string.Format("{0}.old{1}", filePath, tries++);

                                        File.Move(filePath, newPath);
                                        // Full paths are recorded here and appended to
                                        // filesToDelete.txt in the finally below, for removal on a
                                        // later launch.
                                        lockedFiles.Add(newPath);
                                    }
                                }

                                // After this move the cache copy is gone, so a retry after a hash
                                // failure starts a new download from zero.
                                File.Move(downloadPath, filePath);

                                // The hash is checked after the move, so a bad file is already in
                                // the client folder when the retry begins.
                                var hash = await UpdateInfo.GetFileHash(filePath).ConfigureAwait(false);

                                if (hash != file.Hash)
                                    throw new FileHashInvalidException($"Calculated value {hash} does not match expected value {file.Hash} for file {file.Path}");

                                break;
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, null);

                                // not enough space on the disk
                                if (ex.HResult == unchecked((int)0x80070070))
                                {
                                    cts.Cancel();
                                    throw;
                                }

                                if (maxRetries > 0)
                                {
                                    // restore file progress
                                    Interlocked.Add(ref bytesDownloaded, -currentFileBytesCopied);
                                    // The bytes this attempt reported are taken back so the
                                    // overall progress does not count them twice.
                                    maxRetries--;
                                    continue;
                                }

                                // Retries are used up: the loop sees the cancellation, awaits all
                                // tasks and rethrows this exception.
                                cts.Cancel();
                                throw;

                            }
                            finally
                            {
                                // Ensures a single release per task even when an error occurs
                                // before the transfer finishes.
                                if (!isSemaphoreReleased)
                                {
                                    semaphore.Release();
                                    isSemaphoreReleased = true;
                                }
                            }
                        }
                    }));
                }
            }
            finally
            {
                largeFileSemaphore.Dispose();
                smallFileSemaphore.Dispose();

                // Runs even when a download failed, so renamed files are still recorded for later
                // removal.
                if (lockedFiles.Count > 0)
                    File.AppendAllLines(filesToDeleteFile, lockedFiles);
            }

            // ensure we clear cache dir after download finished
            if (Directory.Exists(cacheDir))
                Directory.Delete(cacheDir, true);

            // delete files that are no longer part of the client
            lockedFiles = new ConcurrentBag<string>();

            // Files listed locally but absent from the server list are removed from disk.
            var filesToDelete = localInfo.Files
                .Where(localFileInfo => !updateInfo.Files.Any(fileInfo => fileInfo.Path == localFileInfo.Path))
                .ToList();

            for (var i = 0; i < filesToDelete.Count; i++)
            {
                progress.Report(new FilesProgress {
                    step = FilesProgress.Step.Deleting,
                    current = i + 1,
                    total = filesToDelete.Count
                });

                // Paths escaping the client folder are skipped and not recorded for later
                // deletion.
                if (!IsInsideDirectory(baseDirectory, filesToDelete[i].Path))
                    continue;

                try
                {
                    File.Delete(Path.Combine(baseDirectory, filesToDelete[i].Path));
                }
                catch
                {
                    // Any failure records the relative path for the next run's pending-deletion
                    // step.
                    lockedFiles.Add(filesToDelete[i].Path);
                }
            }

            if (lockedFiles.Count > 0)
                File.AppendAllLines(filesToDeleteFile, lockedFiles);

            // FileMode.Create truncates any old list, so the server list fully replaces the local
            // one.
            using (var outStream = File.Open(Path.Combine(baseDirectory, _updateInfoFile), FileMode.Create))
                await JsonSerializer.SerializeAsync(outStream, updateInfo).ConfigureAwait(false);

            progress.Report(new FilesProgress {
                step = FilesProgress.Step.Finished,
                current = 1L,
                total = 1L
            });

            return true;
        }

        /// <summary>
        /// The return value and exceptions are those of UpdateClientAsync.
        /// </summary>
        public async Task<bool> VerifyFilesAsync(string baseDirectory, string baseUrl, IProgress<FilesProgress> progress, AsyncManualResetEvent manualResetEvent = null)
        {
            progress.Report(new FilesProgress {
                step = FilesProgress.Step.EnumeratingFiles
            });

            // Rebuilds the local files.json from the files on disk so that UpdateClientAsync
            // compares real hashes.
            await UpdateInfo.ForDirectoryAsync(
                baseDirectory,
                _updateInfoFile,
                new Progress<Tuple<long, long>>(updateInfoProgress => {
                    progress.Report(new FilesProgress {
                        step = FilesProgress.Step.CheckingFiles,
                        current = updateInfoProgress.Item1,
                        total = updateInfoProgress.Item2
                    });
                }),
                manualResetEvent: manualResetEvent
            ).ConfigureAwait(false);

            return await UpdateClientAsync(baseDirectory, baseUrl, progress, manualResetEvent).ConfigureAwait(false);
        }

        // Methods
        private static bool IsInsideDirectory(string directory, string relativePath)
        {
            // A rooted relativePath makes Path.Combine return it unchanged, so absolute paths are
            // checked too.
            var path = Path.Combine(directory, relativePath);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                path = path.Replace('\\', '/');

            // The trailing separator stops a sibling folder from matching by prefix. For example,
            // base "C:\Game\" does not match "C:\GameX\a", and "..\x" resolves outside and fails.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Windows paths are compared without case and other systems with exact case.
            var comparison = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            return Path.GetFullPath(path).StartsWith(basePath, comparison);
        }

        /// <summary>
        /// The whole list is read as a string and parsed in memory.
        /// </summary>
        private async Task<UpdateInfo> GetUpdateInfoAsync(string filesUrl) =>
            JsonSerializer.Deserialize<UpdateInfo>(await _httpClient.GetStringAsync(filesUrl).ConfigureAwait(false));

        private async Task<UpdateInfo> GetLocalUpdateInfoAsync(string baseDirectory)
        {
            var fileList = Path.Combine(baseDirectory, _updateInfoFile);
            if (File.Exists(fileList))
                using (var fileStream = File.OpenRead(fileList))
                    return await JsonSerializer.DeserializeAsync<UpdateInfo>(fileStream).ConfigureAwait(false);

             // A missing list gives a default-constructed UpdateInfo, so a fresh folder compares
             // against its default Version.
             return new UpdateInfo();
        }

        /// <summary>
        /// Writes the body at the stream's current end and reports each chunk's byte count, the
        /// bytes already present at the start, or -1 when a read fails. It returns at the end of
        /// the body and throws on a non-success status other than the retried 500s.
        /// </summary>
        private async Task DownloadAsync(Stream fileStream, string url, IProgress<long> progress, AsyncManualResetEvent manualResetEvent = null)
        {
            // support resuming file downloads
            var start = 0L;

            if (fileStream.Length > 0)
            {
                // Bytes already in the cache file are reported once so overall progress includes
                // them.
                start = fileStream.Length;
                progress.Report(start);
                fileStream.Position = start;
            }

            var retries = 0;
            // The rented array may be longer than requested; its full length is used for each
            // read.
            var bufferArray = ArrayPool<byte>.Shared.Rent(81920);

            try
            {
                while (true)
                {
                    var message = new HttpRequestMessage(HttpMethod.Get, url);

                    if (start > 0)
                        message.Headers.Range = new RangeHeaderValue(start, null);

                    using var response = await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

                    if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError && retries < 5)
                    {
                        // Waits 1, 2, 4, 8 and 16 seconds on successive 500 responses. A sixth 500
                        // reaches EnsureSuccessStatusCode and throws.
                        await Task.Delay((int)Math.Pow(2, retries) * 1000);
                        retries++;
                        continue;
                    }

                    response.EnsureSuccessStatusCode();

                    if (start > 0)
                    {
                        // A full 200 reply means the server ignored the range, so writing restarts
                        // at the beginning of the file.
                        if (response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                            start = 0;

                        fileStream.Position = start;
                    }

                    using var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);

                    while (true)
                    {
                        int bytesRead;
                        try
                        {
                            bytesRead = await responseStream.ReadAsync(bufferArray, 0, bufferArray.Length).ConfigureAwait(false);
                        }
                        catch
                        {
                            progress.Report(-1);
                            // Breaks to the outer loop, which sends a new request resuming from
                            // start, now advanced past every byte written.
                            break;
                        }

                        // A zero-length read marks the end of the response body.
                        if (bytesRead == 0)
                            return;

                        await fileStream.WriteAsync(bufferArray, 0, bytesRead).ConfigureAwait(false);
                        // Kept in step with the bytes written so a new request after a read
                        // failure resumes at the right offset.
                        start += bytesRead;
                        progress.Report(bytesRead);

                        if (manualResetEvent != null)
                            await manualResetEvent.WaitAsync().ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // The buffer goes back to the shared pool on every exit, including exceptions.
                ArrayPool<byte>.Shared.Return(bufferArray);
            }
        }
    }
}
