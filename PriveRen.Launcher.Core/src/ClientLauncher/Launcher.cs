using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using PriveRen.Launcher.Core.Account;

namespace PriveRen.Launcher.Core.ClientLauncher
{
    /// <summary>
    /// Starts the game and answers what it asks the launcher through the message window.
    /// </summary>
    internal class Launcher : IClientLauncher
    {
        private static readonly string _teraExeFile = "Binaries/TERA.exe";

        private readonly AccountManager _accountManager;
        private readonly ServerListManager _serverListManager;
        private readonly ILogger _logger;
        private ServerList _serverList;
        private MessageWindow _window;
        private Process _process;

        public Launcher(AccountManager accountManager, ServerListManager serverListManager, ILogger logger)
        {
            _accountManager = accountManager;
            _serverListManager = serverListManager;
            _logger = logger;
        }

        public async Task LaunchAsync(string baseDirectory)
        {
            _serverList = await _serverListManager.GetServerListAsync().ConfigureAwait(false);

            // Without Win32 windows the game cannot ask anything, but it is still started.
            if (OperatingSystem.IsWindows())
                _window = new MessageWindow(HandleMessage, _logger);

            var exePath = Path.GetFullPath(Path.Combine(baseDirectory, _teraExeFile));
            _process = Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = Path.GetDirectoryName(exePath) });
        }

        public Task WaitExitAsync(CancellationToken cancellationToken) => _process.WaitForExitAsync(cancellationToken);

        /// <summary>
        /// Answers one game message: 1 the account name, 3 the ticket, 5 the server list sorted by
        /// the criterion in the payload. Returns the answer's id and data, or null.
        /// </summary>
        internal (uint Id, byte[] Data)? HandleMessage(uint id, byte[] payload)
        {
            switch (id)
            {
                case 1:
                    return (2, Encoding.Unicode.GetBytes(_accountManager.AccountName ?? ""));
                case 3:
                    return (4, Encoding.UTF8.GetBytes(_accountManager.Ticket ?? ""));
                case 5:
                    var serverList = _serverList.Clone();
                    serverList.SortCriterion = BinaryPrimitives.ReadUInt32LittleEndian(payload);
                    return (6, serverList.ToByteArray());
                default:
                    _logger.LogInformation("Unhandled game message {Id} with {Length} bytes", id, payload.Length);
                    return null;
            }
        }

        public void Dispose()
        {
            _window?.Dispose();
            _process?.Dispose();
        }
    }
}
