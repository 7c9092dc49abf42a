/*
 * Adapts an ITeraService and the AccountData it fills into IAccountManager. The properties read
 * straight from the account data, so they show whatever the last login or token check stored.
 * IsLoggedInAsync and LoginAsync pass through to the service, which rewrites and saves that same
 * data object.
 */
using System.Threading;
using System.Threading.Tasks;
using PriveRen.Launcher.Core.Services;

namespace PriveRen.Launcher.Core.Account
{
    internal class AccountManager : IAccountManager
    {
        private readonly ITeraService _service;
        private readonly AccountData _accountData;

        public AccountManager(ITeraService service, AccountData accountData)
        {
            _service = service;
            _accountData = accountData;
        }

        public string Name => _accountData.DisplayName;
        public string BanReason => _accountData.BanReason;
        public bool HasTicket => !string.IsNullOrEmpty(_accountData.Ticket);
        public string AccountName => _accountData.AccountName;
        public string Ticket => _accountData.Ticket;

        public Task<bool> IsLoggedInAsync() => _service.IsTokenValidAsync();

        /// <summary>
        /// Passes no progress sink and no cancellation token, so a PriveRen browser login keeps
        /// polling until it succeeds or a request fails.
        /// </summary>
        public Task LoginAsync(string username, string password) =>
            _service.LoginAsync(username, password, null, CancellationToken.None);

        // Forgets the session: every property of the account data, tokens included.
        public void Logout()
        {
            // GetType gives the runtime type, so writable properties that a derived account data
            // type adds are cleared too.
            foreach (var property in _accountData.GetType().GetProperties())
                if (property.CanWrite)
                    property.SetValue(_accountData, null);
            _accountData.Save();
        }
    }
}
