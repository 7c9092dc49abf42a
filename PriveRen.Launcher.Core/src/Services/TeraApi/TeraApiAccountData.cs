/*
 * Holds a TeraApi account as settable properties: the four AccountData values it overrides plus a
 * Token string of its own.
 */
using PriveRen.Launcher.Core.Account;

namespace PriveRen.Launcher.Core.Services.TeraApi
{
    internal class TeraApiAccountData : AccountData
    {
        public override string DisplayName { get; set; }
        public override string AccountName { get; set; }
        public override string Ticket { get; set; }
        public override string BanReason { get; set; }

        public string Token { get; set; }
    }
}
