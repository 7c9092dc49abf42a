/*
 * Describes a set of game files as JSON: a version, each file's relative path, SHA-256 and size,
 * and a server list. GetFileHash streams a file through SHA-256 and calls back after each read.
 * ForDirectoryAsync uses that callback to report byte progress across all files and to wait on the
 * optional event between reads, which pauses hashing while the event is reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PriveRen.Launcher.Files
{
    public class UpdateFileInfo
    {
        public string Path { get; set; }
        public string Hash { get; set; }
        public long Size { get; set; }
    }

    public class UpdateInfo
    {
        public string Version { get; set; }
        public List<UpdateFileInfo> Files { get; set; } = new List<UpdateFileInfo>();
        public List<string> Servers { get; set; } = new List<string>();

        /// <summary>
        /// Hashes with no callback and no cancellation.
        /// </summary>
        public static Task<string> GetFileHash(string path) =>
            GetFileHash(path, null, CancellationToken.None);

        /// <summary>
        /// SHA-256 of the file as lowercase hex; onBytesRead is awaited after every read.
        /// </summary>
        public static async Task<string> GetFileHash(string path, Func<long, Task> onBytesRead, CancellationToken cancellationToken)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var stream = File.OpenRead(path);
            // 81920 bytes, the same buffer size Stream.CopyTo uses by default.
            var buffer = new byte[81920];
            int bytesRead;
            while ((bytesRead = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buffer, 0, bytesRead);
                if (onBytesRead != null)
                    await onBytesRead(bytesRead).ConfigureAwait(false);
            }

            // The 32 hash bytes give 64 lowercase hex characters.
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }

        /// <summary>
        /// Writes the list of the files that are on disk under baseDirectory, without a Version,
        /// to baseDirectory/fileName.
        /// </summary>
        public static async Task ForDirectoryAsync(string baseDirectory, string fileName, IProgress<Tuple<long, long>> progress, AsyncManualResetEvent manualResetEvent = null)
        {
            // A full path, so the comparison below can leave the list file itself out of the list
            // it describes.
            var listPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDirectory, fileName));
            var files = new DirectoryInfo(baseDirectory).GetFiles("*", SearchOption.AllDirectories)
                .Where(file => file.FullName != listPath)
                .ToList();
            // The total comes from file sizes at listing time. Progress is reported as (bytes
            // hashed so far, this total).
            var bytesCount = files.Sum(file => file.Length);
            var bytesProcessed = 0L;
            var updateInfo = new UpdateInfo();

            foreach (var file in files)
            {
                var hash = await GetFileHash(file.FullName, async bytes =>
                {
                    bytesProcessed += bytes;
                    progress?.Report(Tuple.Create(bytesProcessed, bytesCount));
                    // While the event is reset, this wait stays pending, so hashing stops after
                    // the current read until Set is called.
                    if (manualResetEvent != null)
                        await manualResetEvent.WaitAsync().ConfigureAwait(false);
                }, CancellationToken.None).ConfigureAwait(false);

                updateInfo.Files.Add(new UpdateFileInfo
                {
                    Path = System.IO.Path.GetRelativePath(baseDirectory, file.FullName).Replace('\\', '/'),
                    Hash = hash,
                    Size = file.Length
                });
            }

            // File.Create replaces any existing list. The default serializer options write
            // property names as declared, such as Path, Hash and Size.
            await using var stream = File.Create(listPath);
            await JsonSerializer.SerializeAsync(stream, updateInfo).ConfigureAwait(false);
        }
    }
}
