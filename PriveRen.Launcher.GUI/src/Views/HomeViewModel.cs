/*
 * Drives the launcher's home screen: it runs the launcher self-update, login, client install,
 * update, verify and game launch, and turns each step into button text, progress values and popups
 * for the bound view. Work starts from a background update check in the constructor, and later
 * from view commands that mostly hand off to thread-pool tasks. File operations report through a
 * progress callback that only stores the latest report, and a 100 ms timer copies it to the UI.
 * The SelectedAction setter maps each state to the matching button and panel settings. Pausing
 * works by resetting a shared reset event that the file operations receive.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using PriveRen.Launcher.Core;
using PriveRen.Launcher.Core.ClientLauncher;
using PriveRen.Launcher.Core.Exceptions;
using PriveRen.Launcher.Core.Files;
using PriveRen.Launcher.Files;
using System.Threading;
using System.Timers;

#pragma warning disable MVVMTK0073

namespace PriveRen.Launcher.GUI.Views;

public partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// The view this model drives; popups, blur, login input, window state and closing all go
    /// through it.
    /// </summary>
    private readonly HomeView Instance;
    /// <summary>
    /// Throttles UI progress updates: file operations may report far more often, but the bound
    /// properties change at most ten times per second.
    /// </summary>
    private readonly System.Timers.Timer _progressTimer = new(100); // 100 ms interval
    /// <summary>
    /// Each tick turns the byte count gained in the last second into the displayed speed.
    /// </summary>
    private readonly System.Timers.Timer _downloadSpeedTimer = new(1000); // 1 second interval
    /// <summary>
    /// Passed to every file operation as its pause gate; it starts signaled so operations run until
    /// the user pauses.
    /// </summary>
    private readonly AsyncManualResetEvent _fileOpEvent = new(true);
    /// <summary>
    /// Relative path, so it resolves against the process's current working directory, not the
    /// executable's folder.
    /// </summary>
    private static readonly string _teraPath = "../TERA";
    /// <summary>
    /// Its token is handed to the game wait in LaunchGameAsync.
    /// </summary>
    private readonly CancellationTokenSource _clientCancellationTokenSource = new();
    /// <summary>
    /// Ends with a separator so a file name can be appended straight after Path.GetFullPath.
    /// </summary>
    private static readonly string _toolboxpath = "../Toolbox/Binaries/";
    /// <summary>
    /// A single slot, so only one launch attempt at a time can run its state checks.
    /// </summary>
    private readonly SemaphoreSlim _launchSemaphore = new(1, 1);
    /// <summary>
    /// Serialises writes to SelectedAction, which arrive from timer, thread-pool and UI callers.
    /// </summary>
    private readonly object actionUpdateLock = new();
    /// <summary>
    /// The PRIVEREN_URL environment variable overrides the default server root; the API paths are
    /// appended to it.
    /// </summary>
    public static readonly string _baseUrl = Environment.GetEnvironmentVariable("PRIVEREN_URL") ?? "https://game-portal.example";
    /// <summary>
    /// Written by the progress callback and read by the 100 ms timer; only the newest report is
    /// ever displayed.
    /// </summary>
    private FilesProgress _latestProgress;
    /// <summary>
    /// Bytes downloaded during the last one-second timer interval; zero hides the speed from the
    /// progress text.
    /// </summary>
    private long _downloadSpeed;
    private long _downloadedBytes;
    private long _downloadedBytesAtInterval;
    /// <summary>
    /// Last file-checking percent shown, so ProgressValue is only set when the percent changes.
    /// </summary>
    private double _FileCheckingPercent;
    private readonly PriveRen.Launcher.Core.Launcher _launcher;
    private readonly ILogger<HomeViewModel> _logger;
    private bool LauncherUpdating;

    /// <summary>
    /// Wires both timers and starts the update and login check on the thread pool, so building the
    /// view model does not wait on the network.
    /// </summary>
    public HomeViewModel(HomeView Instance, PriveRen.Launcher.Core.Launcher launcher, ILogger<HomeViewModel> logger)
    {
        this.Instance = Instance;
        _launcher = launcher;
        _logger = logger;

        // Initialize timers
        _progressTimer.Elapsed += (sender, eventArgs) => UpdateProgress(_latestProgress);
        // System.Timers.Timer raises Elapsed on thread-pool threads, so both handlers run off the
        // UI thread.
        _downloadSpeedTimer.Elapsed += UpdateDownloadSpeed;
        // Fire-and-forget task
        _ = Task.Run(CheckForUpdatesAsync);
    }

    /// <summary>
    /// Minimises the window the view model was built with.
    /// </summary>
    public void MinimizeCommand()
    {
        Instance.WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Exits the whole process at once, but only while the game is not running; otherwise a notice
    /// popup is shown instead.
    /// </summary>
    public void CloseCommand()
    {
        if (SelectedAction != ActionOption.Running)
        {
            Environment.Exit(0);
        }
        else{
            LogInfo("Game is still running, please close it first.");
        }
    }

    /// <summary>
    /// Opens a URL with the platform's default handler after closing any open popups; an empty or
    /// null URL does nothing more.
    /// </summary>
    public void OpenLinkCommand(string Url)
    {
        try
        {
            Instance.ClosePopups();
            if (string.IsNullOrEmpty(Url))
            {
                return;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows
                var psi = new ProcessStartInfo
                {
                    FileName = Url,
                    UseShellExecute = true
                };
                // UseShellExecute lets Windows pick the handler for the URL instead of treating it
                // as an executable path.
                Process.Start(psi);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Linux
                Process.Start("xdg-open", Url);
            }
            else
            {
                // macos or other
                Process.Start(Url);
            }
        }
        catch (Exception e)
        {
            // Logged on the thread pool so the caller does not wait for the error popup.
            _ = Task.Run(() => LogError("A Error as occured while trying to open the link \"" + Url + "\"", e));
        }
    }
    /// <summary>
    /// Starts the toolbox executable from the Toolbox/Binaries folder, picking the no-admin build
    /// on Windows when the current user lacks the Administrator role.
    /// </summary>
    public void OpenToolboxCommand()
    {
        try
        {
            string executablePath;
            //If admin perms are missing use NO_ADMIN version of the toolbox proxy
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                // Non-Windows platforms always fall to the else branch and get TR.exe.
                executablePath = Path.GetFullPath(_toolboxpath)+ "TR_NoAdmin.exe";
            }
            else
            {
                 executablePath = Path.GetFullPath(_toolboxpath)+ "TR.exe";
            }

            if (File.Exists(executablePath))
            {
                Process.Start(executablePath);
            }
            else
            {
                // A missing executable only produces a notice popup, not an error log entry.
                LogInfo("Toolbox Proxy was not found!");
            }
        }
        catch (Exception e)
        {
            _ = Task.Run(() => LogError("A Error occured while trying to open Toolbox Proxy!", e));
        }
    }
    /// <summary>
    /// Pauses a running download: resetting the event makes the file operation wait at its next
    /// check, and the Resume state turns the action button into the way back.
    /// </summary>
    public void ResumePauseDownload()
    {
        try
        {
            // Only acts during Downloading, so pressing it while checking files or decompressing
            // does nothing.
            if (SelectedAction == ActionOption.Downloading)
            {
                _fileOpEvent.Reset();
                SelectedAction = ActionOption.Resume;
            }
        }
        catch (Exception e)
        {
            _ = Task.Run(() => LogError("A Error Occured while trying to pause the download!", e));
        }
    }

    /// <summary>
    /// Dispatches the action button by the current state on a thread-pool task, so the UI thread
    /// never waits on login, download or game runtime.
    /// </summary>
    public void ActionButtonPressed()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                switch (SelectedAction)
                {
                    case ActionOption.Login:
                        await LoginAsync();
                        break;

                    case ActionOption.Install:
                    case ActionOption.Update:
                        await UpdateClientAsync();
                        break;

                    case ActionOption.Resume:
                        // Signals the pause gate again; the next Downloading progress report then
                        // moves the state back from Resume to Downloading.
                        _fileOpEvent.Set();
                        break;

                    case ActionOption.Ready:
                        await LaunchGameAsync();
                        break;

                    case ActionOption.FileChecking:
                    case ActionOption.Downloading:
                    // These states are busy states, so pressing the button then does nothing.
                    case ActionOption.Running:
                        break;
                }
            }
            catch (Exception e)
            {
                await LogError("A unknown action error has occured!", e);
            }
        });
    }
    /// <summary>
    /// Launches the game once the files are current and the account is logged in, not banned and
    /// has a ticket, then keeps the state at Running until the game process exits.
    /// </summary>
    private async Task LaunchGameAsync()
    {
        try
        {
            // Everything up to the switch to Running runs under the semaphore, so two presses
            // cannot both pass the checks and start two clients.
            await _launchSemaphore.WaitAsync();
            try
            {
                // Checked again after acquiring the semaphore, because the state may have changed
                // while this call waited.
                if (SelectedAction != ActionOption.Ready)
                {
                    return; // Prevent running if something else changed the action
                }

                // Re-check files before launching. An update found there leaves Update or Install
                // instead of Ready, and the game is not started.
                await CheckForClientUpdatesAsync();
                if (SelectedAction != ActionOption.Ready)
                {
                    return;
                }

                // If user is not logged in, show login instead of running
                if (!await _launcher.AccountManager.IsLoggedInAsync())
                {
                    // Same login-screen setup as the logged-out branch of CheckIfLoggedInAsync.
                    Instance.ChangeBlur(true);
                    LoginWindowEnabled = true;
                    HoverPanelEnabled = true;
                    SelectedAction = ActionOption.Login;
                    return;
                }

                // Banned?
                if (_launcher.AccountManager.BanReason != null)
                {
                    // A non-null ban reason blocks the launch and is shown to the user.
                    await Instance.GenerateErrorPopupAsync("Banned: " + _launcher.AccountManager.BanReason);
                    return;
                }

                // Has ticket?
                if (!_launcher.AccountManager.HasTicket)
                {
                    await Instance.GenerateErrorPopupAsync("You dont have access to the game at this moment");
                    return;
                }

                // Good, ready to run
                SelectedAction = ActionOption.Running;
            }
            finally
            {
                // Released before the game starts, so the semaphore is not held for the game's
                // whole run; the Running state keeps the button disabled meanwhile.
                _launchSemaphore.Release();
            }

            try
            {
                // Launch the game
                using var clientLauncher = await _launcher.LaunchAsync(_teraPath);
                // Minimize the window
                Dispatcher.UIThread.Post(() => Instance.WindowState = WindowState.Minimized);

                // Waits for the game to close; disposing clientLauncher afterwards happens before
                // the finally block restores the window.
                await clientLauncher.WaitExitAsync(_clientCancellationTokenSource.Token);
            }
            finally
            {
                // Restore the window
                Dispatcher.UIThread.Post(() => Instance.WindowState = WindowState.Normal);
                // Runs even when launching or waiting throws, so a failed start does not leave the
                // button stuck on Running.
                SelectedAction = ActionOption.Ready; // Reset state after the game closes
            }
        }
        catch (Exception e)
        {
            await LogError("A Error Occured while trying to launch the game!", e);
        }
    }

    /// <summary>
    /// Opens the game folder in the system file browser on Windows or Linux; on other platforms it
    /// only closes popups.
    /// </summary>
    public void OpenGameDirectory()
    {
        try
        {
            Instance.ClosePopups();
            // The relative game path is resolved against the current working directory.
            string fullPath = Path.GetFullPath(_teraPath);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var psi = new ProcessStartInfo("explorer.exe", $"\"{fullPath}\"")
                {
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", $"\"{fullPath}\"");
            }
        }
        catch (Exception e)
        {
            _ = Task.Run(() => LogError("A Error Occured while trying to open the game directory!", e));
        }
    }

    /// <summary>
    /// Closes popups and starts a client update check without waiting for it to finish.
    /// </summary>
    public void CheckForUpdatesCommand()
    {
        Instance.ClosePopups();
        CheckForClientUpdatesAsync();
    }
    /// <summary>
    /// Reads the credentials from the view on the UI thread, logs in, then reruns the login check
    /// so a success moves straight on to the client update check.
    /// </summary>
    public async Task LoginAsync()
    {
        try
        {
            (string username, string password) = await Dispatcher.UIThread.InvokeAsync(Instance.GetLoginInfo);
            await _launcher.AccountManager.LoginAsync(username, password);
            await CheckIfLoggedInAsync();
        }
        catch (LoginException e)
        {
            // A login failure is expected user input, so it is shown as a plain notice and not
            // logged as an error.
            LogInfo(e.Message);
        }
        catch (Exception e)
        {
            await LogError(e.Message, e);
        }
    }

    /// <summary>
    /// Logs out and returns to the Login state, whose setter branch reopens the login window and
    /// hover panel.
    /// </summary>
    public void Logout()
    {
        try
        {
            Instance.ClosePopups();
            _launcher.AccountManager.Logout();
            SelectedAction = ActionOption.Login;
        }
        catch (Exception e)
        {
            _ = Task.Run(() => LogError("A Error as occured while trying to logout", e));
        }
    }

    /// <summary>
    /// Runs on the thread pool and asks for confirmation first, because verifying may delete files
    /// in the game folder.
    /// </summary>
    public void RepairClientAsync() => Task.Run(async () =>
    {
        try
        {
            var result = await Instance.GenerateYesNoPopupAsync("WARNING: This action may delete files in the TERA directory", "Proceed", "Cancel");
            if (!result)
            {
                return;
            }
            Instance.ClosePopups();
            await VerifyFilesAsync();
        }
        catch (Exception e)
        {
            await LogError("A Error as occured while checking file integrity!", e);
        }
    });
    /// <summary>
    /// Computes bytes per second from the one-second interval; for example 12,000,000 bytes now
    /// against 10,000,000 at the previous tick gives 2,000,000, shown by FormatBytes as "2 MB/s".
    /// </summary>
    private void UpdateDownloadSpeed(object sender, ElapsedEventArgs e)
    {
        _downloadSpeed = _downloadedBytes - _downloadedBytesAtInterval;
        _downloadedBytesAtInterval = _downloadedBytes;
    }

    /// <summary>
    /// Startup sequence: the launcher self-update runs first, and only if no restart happens does
    /// the login check run, which in turn checks the client files.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            try
            {
                await UpdateLauncherAsync();
                await CheckIfLoggedInAsync();
            }
            catch (UnauthorizedAccessException)
            {
                // Missing write access to the launcher folder is reported once, then the window is
                // closed whether or not the popup succeeds.
                try
                {
                    await Instance.GenerateErrorPopupAsync("Syvarix Reborn is unable to update. Please run it as admin or move it to another directory where admin permissions are not required.");
                }
                finally
                {
                    Dispatcher.UIThread.Invoke(Instance.Close);
                }
            }
            catch (Exception e)
            {
                // LogError itself can throw, for example in the Locked state, so this call sits
                // inside the outer try.
                await LogError("A Error as occured while checking for updates!", e);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Updates the launcher's own files in the working directory and restarts the process when the
    /// update step returns true.
    /// </summary>
    private async Task UpdateLauncherAsync()
    {
        // Set during the self-update, so pausing is not offered while the launcher updates itself.
        LauncherUpdating = true;
        bool result = await DoFilesOperationAsync(_launcher.Files.UpdateLauncherAsync, ".", _baseUrl + "/api/launcher");
        LauncherUpdating = false;
        // New launcher files take effect in a new process.
        if (result)
        {
            await Restart();
        }
    }

    /// <summary>
    /// Installs or updates the client files; on success the state becomes Ready, and on failure it
    /// stays as the last progress report left it.
    /// </summary>
    private async Task UpdateClientAsync()
    {
        bool success = await DoFilesOperationAsync(_launcher.Files.UpdateClientAsync, _teraPath, _baseUrl + "/api/download/clientfiles");
        if (success)
        {
            SelectedAction = ActionOption.Ready;
            return;
        }
    }

    /// <summary>
    /// Sets up the screen for the login state; a logged-in account also leads straight into a
    /// client update check.
    /// </summary>
    private async Task CheckIfLoggedInAsync()
    {
        try
        {
            if (await _launcher.AccountManager.IsLoggedInAsync())
            {
                Instance.ChangeBlur(false);
                // Names longer than 16 characters are cut to 13 plus "...", keeping 16 in all;
                // "abcdefghijklmnopq" (17) becomes "abcdefghijklm...", while a 16-character name
                // is kept whole.
                AccountName = _launcher.AccountManager.Name.Length > 16 ? _launcher.AccountManager.Name[..13] + "..." : _launcher.AccountManager.Name;
                SelectedAction = ActionOption.FileChecking;
                LoginWindowEnabled = false;
                HoverPanelEnabled = false;
                await CheckForClientUpdatesAsync();
            }
            else
            {
                Instance.ChangeBlur(true);
                LoginWindowEnabled = true;
                HoverPanelEnabled = true;
                SelectedAction = ActionOption.Login;
            }
        }
        catch (Exception e)
        {
            await LogError("A Error Occured during login!", e);
        }
    }

    /// <summary>
    /// Asks the server whether the client folder is out of date and sets Install or Update
    /// accordingly, depending on whether a client is installed at all.
    /// </summary>
    private async Task CheckForClientUpdatesAsync()
    {
        try
        {
            UpdateProgress(new FilesProgress());

            bool updateAvailable = await _launcher.Files.IsUpdateAvailableAsync(_teraPath, _baseUrl + "/api/download/clientfiles");
            if (updateAvailable)
            {
                SelectedAction = _launcher.Files.IsInstalled(_teraPath) ? ActionOption.Update : ActionOption.Install;
                return;
            }
            // Reaching Finished sets the state to Ready and hides the progress bar.
            UpdateProgress(new FilesProgress() { step = FilesProgress.Step.Finished });

        }
        catch (Exception e)
        {
            await LogError("A Error Occured while checking for client updates!", e);
        }
    }

    /// <summary>
    /// Runs the file verification used by repair; success sets Ready, and failure keeps the state
    /// from the last progress report.
    /// </summary>
    private async Task VerifyFilesAsync()
    {
        try
        {
            bool success = await DoFilesOperationAsync(_launcher.Files.VerifyFilesAsync, _teraPath, _baseUrl + "/api/download/clientfiles");
            if (success)
            {
                SelectedAction = ActionOption.Ready;
                return;
            }
        }
        catch (Exception e)
        {
            await LogError("A Error as occured while trying to check files!", e);
        }
    }

    /// <summary>
    /// Shared wrapper for the three file operations: it resets the progress display, passes the
    /// throttled progress sink and pause gate to the operation, and always stops the timers and
    /// shows the final report afterwards.
    /// </summary>
    private async Task<bool> DoFilesOperationAsync(Func<string, string, IProgress<FilesProgress>, AsyncManualResetEvent, Task<bool>> operation, string baseDirectory,
        string baseUrl)
    {
        try
        {
            _progressTimer.Start();
            // Signals the gate so a pause left over from an earlier operation does not block this
            // one at its start.
            _fileOpEvent.Set();
            ProgressValue = 0;
            ProgressEnabled = true;
            // Disposed asynchronously when the try block exits, which is before the finally block
            // shows the last stored report.
            await using OrderedProgress<FilesProgress> orderedProgress = new(OnFileProgress);
            return await operation(baseDirectory, baseUrl, orderedProgress, _fileOpEvent);
        }
        catch (ClientRunningException)
        {
            // A running client blocks file operations, so the user is told and the window is
            // closed; the method then returns false.
            await LogError("Please close TERA before starting the launcher");
            await Dispatcher.UIThread.InvokeAsync(Instance.Close);
        }
        finally
        {
            _downloadSpeedTimer.Stop();
            _progressTimer.Stop();
            // Pushes the newest report once more, because the timer is stopped and could otherwise
            // miss the last one, such as Finished or Error.
            UpdateProgress(_latestProgress);
        }
        return false;
    }

    /// <summary>
    /// The progress callback only stores the report; the 100 ms timer reads it and applies it.
    /// </summary>
    private void OnFileProgress(FilesProgress progress)
    {
        _latestProgress = progress;
    }

    /// <summary>
    /// Maps a progress report to state and bound properties; it is called from the progress timer,
    /// from the end of each file operation and directly by the update check.
    /// </summary>
    private void UpdateProgress(FilesProgress progress)
    {
        try
        {
            // Reports with a step not listed here change nothing.
            switch (progress.step)
            {
                case FilesProgress.Step.CheckingFiles:
                    Instance.ChangeBlur(false);
                    // For example 250 of 1000 files gives 25; the value is 0 to 100 for the
                    // progress bar.
                    float percent = progress.current * 100.0f / progress.total;
                    SelectedAction = ActionOption.FileChecking;
                    if (percent != _FileCheckingPercent)
                    {
                        _FileCheckingPercent = percent;
                        ProgressValue = percent;
                    }
                    break;
                case FilesProgress.Step.Downloading:
                    Instance.ChangeBlur(false);
                    // While paused the event is reset, so ongoing reports leave the Resume state
                    // on screen instead of switching back to Downloading.
                    if (_fileOpEvent.IsSignaled())
                    {
                        SelectedAction = ActionOption.Downloading;
                    }
                    // Start the download speed timer if not started yet
                    if (!_downloadSpeedTimer.Enabled)
                    {
                        // The speed counters restart with each new download phase, so an earlier
                        // download's totals do not skew the first reading.
                        _downloadSpeed = 0;
                        _downloadedBytesAtInterval = 0;
                        _downloadSpeedTimer.Start();
                    }
                    // Calculate the downloaded bytes
                    _downloadedBytes = progress.current;
                    // For example 52,428,800 of 104,857,600 bytes gives 50, with text "50 MB/100
                    // MB".
                    decimal downloadPercent = ((decimal)progress.current * 100) / progress.total;
                    string downloadText = $"{FormatBytes(progress.current)}/{FormatBytes(progress.total)}";
                    // Display the download status and speed
                    if (_downloadSpeed != 0)
                    {
                        downloadText += $" - {FormatBytes(_downloadSpeed)}/s";
                    }
                    ProgressText = downloadText;
                    ProgressValue = (double)downloadPercent;
                    break;
                case FilesProgress.Step.Decompressing:
                    Instance.ChangeBlur(false);
                    SelectedAction = ActionOption.FileChecking;
                    ProgressValue = progress.current * 100.0 / progress.total;
                    break;
                case FilesProgress.Step.Finished:
                    // Finished hides the bar, clears the text and sets Ready, which is how a
                    // successful update check ends.
                    ProgressEnabled = false;
                    ProgressText = "";
                    ProgressValue = 0;
                    SelectedAction = ActionOption.Ready;
                    break;
                case FilesProgress.Step.Error:
                    Instance.ChangeBlur(false);
                    // The state is left unchanged, so the button keeps whatever it showed before
                    // the error.
                    ProgressText = "Error while downloading, check your internet connection";
                    break;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{Message}", "Error during file progress update!");
        }
    }

    /// <summary>
    /// Starts a new copy of the current executable, then ends this process so the updated files
    /// load.
    /// </summary>
    private async Task Restart()
    {
        try
        {
            string? exe = Environment.ProcessPath;

            if (exe == null)
            {
                // With no known executable path the user is asked to reopen the launcher, and the
                // process still exits below.
                await LogError("Unable to restart the launcher. Please open it again");
            }
            else
            {
                Process.Start(exe);
            }

            Environment.Exit(0);
        }
        catch (Exception)
        {
            LogInfo("Error occured while trying to restart the launcher!\nPlease restart it manualy.");
        }
    }

    /// <summary>
    /// Scales a byte count by 1024 up to GB at most and formats it; B, KB and MB get no decimals,
    /// GB gets one, for example 1,610,612,736 gives "1.5 GB" and 2048 GB stays "2048 GB".
    /// </summary>
    private static string FormatBytes(double bytes)
    {
        string[] unit = { "B", "KB", "MB", "GB" };
        int unitIndex = 0;
        for (; bytes >= 1024 && unitIndex < unit.Length - 1; bytes /= 1024, unitIndex++) ;
        if (unitIndex > 2)
        {
            return $"{bytes:0.#} {unit[unitIndex]}";
        }
        else
        {
            return $"{bytes:0} {unit[unitIndex]}";
        }
    }
    /// <summary>
    /// Logs the message, shows it in an error popup with a support hint, and ends by throwing when
    /// the state is Locked or when showing the popup fails.
    /// </summary>
    private async Task LogError(string ShortMessage, Exception? exception = null)
    {
        try
        {
            if (exception != null)
            {
                _logger.LogError(exception, "{Message}", ShortMessage);
            }
            else
            {
                _logger.LogError("{Message}", ShortMessage);
            }
            await Instance.GenerateErrorPopupAsync(ShortMessage + "\n\nPlease contact support if this issue persists.");
            if (SelectedAction == ActionOption.Locked)
            {
                // Caught just below, which shows the generic popup and rethrows to the caller.
                throw new Exception();
            }
        }
        catch (Exception)
        {
            await Instance.GenerateErrorPopupAsync("A Unknown Error as Occured!");
            throw;
        }
    }
    /// <summary>
    /// Shows a message popup without logging and without the caller waiting on it.
    /// </summary>
    private async void LogInfo(string Message)
    {
        await Instance.GenerateErrorPopupAsync(Message);
    }
    // Hover Panel
    [ObservableProperty]
    private bool _HoverPanelEnabled = true;

    // Login Properties
    [ObservableProperty]
    private bool _LoginWindowEnabled;

    /// <summary>
    /// The text shown for the logged-in account, set from the login check with long names
    /// shortened.
    /// </summary>
    [ObservableProperty]
    private string _AccountName = "ACCOUNT_NAME";

    /// <summary>
    /// Shows or hides the progress bar; set during file operations and cleared when the Finished
    /// step is reached.
    /// </summary>
    [ObservableProperty]
    private bool _ProgressEnabled;

    /// <summary>
    /// Download sizes and speed, or the error notice, shown with the progress bar.
    /// </summary>
    [ObservableProperty]
    private string _ProgressText = string.Empty;

    /// <summary>
    /// Progress bar position from 0 to 100.
    /// </summary>
    [ObservableProperty]
    private double _ProgressValue;

    /// <summary>
    /// Set only by the SelectedAction setter to match the current state.
    /// </summary>
    [ObservableProperty]
    private string _ActionButtonText = string.Empty;

    /// <summary>
    /// Disabled in busy states so the button cannot start overlapping work.
    /// </summary>
    [ObservableProperty]
    private bool _ActionButtonEnabled;

    /// <summary>
    /// Enabled only in Update, Ready and Resume.
    /// </summary>
    [ObservableProperty]
    private bool _GameOptionsEnabled;

    /// <summary>
    /// True only while downloading a client; the setter clears it on every state change.
    /// </summary>
    [ObservableProperty]
    private bool _AllowProgressPause;

    /// <summary>
    /// Status line under the action button, set per state by the SelectedAction setter.
    /// </summary>
    [ObservableProperty]
    private string _InformationLog = string.Empty;

    // Action Button
    private ActionOption selectedAction;

    /// <summary>
    /// The central state: every change, from any thread, goes through this setter, which updates
    /// the button, log text and panels to match.
    /// </summary>
    public ActionOption SelectedAction
    {
        // Read without the lock; only writes are serialised.
        get => selectedAction;
        set
        {
            lock (actionUpdateLock)
            {
                // Setting the current value again changes nothing, so repeated progress reports do
                // not reapply the UI settings.
                if (selectedAction != value)
                {
                    selectedAction = value;
                    // Cleared first so only the Downloading branch can turn pausing back on.
                    AllowProgressPause = false;
                    switch (selectedAction)
                    {
                        case ActionOption.Locked:
                            ActionButtonEnabled = false;
                            ActionButtonText = "Loading...";
                            InformationLog = "";
                            GameOptionsEnabled = false;
                            break;
                        case ActionOption.Login:
                            ActionButtonEnabled = true;
                            ActionButtonText = "Login";
                            InformationLog = "";
                            GameOptionsEnabled = false;
                            HoverPanelEnabled = true;
                            LoginWindowEnabled = true;
                            break;
                        case ActionOption.Install:
                            ActionButtonEnabled = true;
                            ActionButtonText = "Install";
                            InformationLog = "Ready to install!";
                            GameOptionsEnabled = false;

                            break;
                        case ActionOption.Update:
                            ActionButtonEnabled = true;
                            ActionButtonText = "Update";
                            InformationLog = "Ready to update!";
                            GameOptionsEnabled = true;
                            break;
                        case ActionOption.FileChecking:
                            ActionButtonEnabled = false;
                            ActionButtonText = "Checking Files...";
                            InformationLog = "Checking file integrity. This Operation May take awhile...";
                            GameOptionsEnabled = false;
                            LoginWindowEnabled = false;
                            break;
                        case ActionOption.Downloading:
                            LoginWindowEnabled = false;
                            ActionButtonEnabled = false;
                            ActionButtonText = "Downloading...";
                            InformationLog = "";
                            GameOptionsEnabled = false;
                            HoverPanelEnabled = false;

                            // Pausing is offered only for client downloads, not while the launcher
                            // updates itself.
                            if (!LauncherUpdating)
                            {
                                AllowProgressPause = true;
                            }
                            break;
                        case ActionOption.Ready:
                            LoginWindowEnabled = false;
                            ActionButtonEnabled = true;
                            ActionButtonText = "Play";
                            InformationLog = "Game is ready!";
                            GameOptionsEnabled = true;
                            break;

                        case ActionOption.Running:
                            LoginWindowEnabled = false;
                            ActionButtonEnabled = false;
                            ActionButtonText = "Running...";
                            InformationLog = "Game is running!";
                            GameOptionsEnabled = false;
                            break;

                        // Entered only from ResumePauseDownload; pressing the button here signals
                        // the pause gate again.
                        case ActionOption.Resume:
                            LoginWindowEnabled = false;
                            ActionButtonEnabled = true;
                            ActionButtonText = "Resume";
                            InformationLog = "Ready to resume the download!";
                            GameOptionsEnabled = true;
                            AllowProgressPause = false;
                            break;
                    }
                }
            }
        }
    }

}
#pragma warning restore MVVMTK0073
