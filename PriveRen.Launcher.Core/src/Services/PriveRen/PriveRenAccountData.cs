/*
 * Account data for the PriveRen service, loaded in Launcher.Create. It overrides the base
 * properties as plain auto-properties and adds access and refresh tokens.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PriveRen.Launcher.Core.Account;

namespace PriveRen.Launcher.Core.Services.PriveRen
{
    internal class PriveRenAccountData : AccountData
    {
        public override string DisplayName { get; set; }
        public override string AccountName { get; set; }
        public override string Ticket { get; set; }
        public override string BanReason { get; set; }

        public TokenDTO AccessToken { get; set; }
        public TokenDTO RefreshToken { get; set; }
    }
}
