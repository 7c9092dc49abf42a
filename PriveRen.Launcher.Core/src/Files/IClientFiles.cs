/*
 * Operations on the game files under a base directory, given a files or base URL: install check,
 * update check, launcher and client updates, and verification. Each long operation reports
 * FilesProgress and accepts an optional AsyncManualResetEvent.
 */
using System;
using System.Threading.Tasks;
using PriveRen.Launcher.Files;

namespace PriveRen.Launcher.Core.Files
{
    public interface IClientFiles
    {
        bool IsInstalled(string baseDirectory);

        Task<bool> IsUpdateAvailableAsync(string baseDirectory, string filesUrl);

        Task<bool> UpdateLauncherAsync(string baseDirectory, string filesUrl, IProgress<FilesProgress> progress, AsyncManualResetEvent manualResetEvent = null);

        Task<bool> UpdateClientAsync(string baseDirectory, string filesUrl, IProgress<FilesProgress> progress, AsyncManualResetEvent manualResetEvent = null);

        Task<bool> VerifyFilesAsync(string baseDirectory, string baseUrl, IProgress<FilesProgress> progress, AsyncManualResetEvent manualResetEvent = null);
    }
}
