/*
 * Create allows only one launcher per working directory, then loads the stored account data for
 * the chosen service type and builds the service, account manager, client files and server list
 * manager around it. LaunchAsync starts a local tunnel proxy once per instance and gives its port
 * to the server list manager. It then runs a client launcher, returning it to the caller on
 * success and disposing it on failure.
 */
using System;
using System.ComponentModel;
using System.IO.Hashing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PriveRen.Launcher.Core.Account;
using PriveRen.Launcher.Core.ClientLauncher;
using PriveRen.Launcher.Core.Exceptions;
using PriveRen.Launcher.Core.Files;
using PriveRen.Launcher.Core.Services;
using PriveRen.Launcher.Core.Services.TeraApi;
using PriveRen.Launcher.Core.Services.PriveRen;
using PriveRen.Launcher.Core.Tunnel;

namespace PriveRen.Launcher.Core
{
    public class Launcher
    {
        /// <summary>
        /// Static, so it is set by the first Create call in the process and later calls skip the
        /// single-instance check; it is kept for the process lifetime.
        /// </summary>
        private static Mutex mutex;

        private readonly ILogger<Launcher> _logger;
        private readonly AccountManager _accountManager;
        private readonly ClientFiles _files;
        private readonly ServerListManager _serverListManager;
        /// <summary>
        /// Created lazily by the first LaunchAsync call and reused by every later launch from this
        /// instance.
        /// </summary>
        private Proxy _tunnel;

        public IAccountManager AccountManager => _accountManager;
        public IClientFiles Files => _files;

        private Launcher(ILogger<Launcher> logger, AccountManager accountManager, ClientFiles files, ServerListManager serverListManager)
        {
            _logger = logger;
            _accountManager = accountManager;
            _files = files;
            _serverListManager = serverListManager;
        }

        public static Launcher Create(ServiceType serviceType, string apiBaseUrl, ILogger<Launcher> logger)
        {
            if (mutex is null)
            {
                // The mutex name carries a CRC-32 of the working directory's UTF-16 bytes, so
                // copies in different folders can run side by side while a second copy in the same
                // folder is refused.
                var crc = new Crc32();
                crc.Append(System.Text.Encoding.Unicode.GetBytes(Environment.CurrentDirectory));
                // Reads the 4-byte hash as a uint in machine byte order.
                var hash = BitConverter.ToUInt32(crc.GetCurrentHash(), 0);
                // The Global\ prefix makes the name visible across sessions; created is false when
                // another process already holds a mutex of that name.
                mutex = new Mutex(true, $@"Global\{Assembly.GetExecutingAssembly().GetName().Name}_{hash}", out var created);
                if (!created)
                    throw new LauncherAlreadyRunningException();
            }

            AccountData accountData;
            ITeraService service;
            // For either service type, the same loaded account data object goes to the service and
            // to the AccountManager.
            switch (serviceType)
            {
                case ServiceType.TeraApi:
                    var teraApiAccountData = AccountData.Load<TeraApiAccountData>();
                    service = new Services.TeraApi.Service(apiBaseUrl, teraApiAccountData);
                    accountData = teraApiAccountData;
                    break;
                case ServiceType.PriveRen:
                    var priveRenAccountData = AccountData.Load<PriveRenAccountData>();
                    service = new Services.PriveRen.Service(apiBaseUrl, priveRenAccountData);
                    accountData = priveRenAccountData;
                    break;
                // Any other enum value throws here, after the mutex has already been taken.
                default:
                    throw new InvalidEnumArgumentException();
            }

            var accountManager = new AccountManager(service, accountData);

            return new Launcher(logger, accountManager, new ClientFiles(logger), new ServerListManager(service));
        }

        public async Task<IClientLauncher> LaunchAsync(string baseDirectory)
        {
            // Binding port 0 lets the OS pick the tunnel port, which is then cast to uint for the
            // server list manager.
            if (_tunnel == null)
            {
                _tunnel = new Proxy(_logger);
                _tunnel.Start();
                _serverListManager.SetTunnelPort((uint) _tunnel.Port);
            }

            // Fully qualified because this class is also named Launcher.
            var launcher = new global::PriveRen.Launcher.Core.ClientLauncher.Launcher(_accountManager, _serverListManager, _logger);
            try
            {
                await launcher.LaunchAsync(baseDirectory).ConfigureAwait(false);
            }
            catch
            {
                // On failure the client launcher is disposed and the exception rethrown with its
                // stack intact; on success the caller owns and must dispose it.
                launcher.Dispose();
                throw;
            }

            return launcher;
        }
    }
}
