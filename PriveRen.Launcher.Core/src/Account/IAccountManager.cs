/*
 * Account view for the launcher's callers: display name, ban reason and ticket presence, plus
 * token check, login and logout.
 */
using System.Threading.Tasks;

namespace PriveRen.Launcher.Core.Account
{
    public interface IAccountManager
    {
        string Name { get; }
        string BanReason { get; }
        bool HasTicket { get; }

        Task<bool> IsLoggedInAsync();
        Task LoginAsync(string username, string password);
        void Logout();
    }
}
