using System;
using System.IO;
using System.Text.Json;

namespace PriveRen.Launcher.Core.Account
{
    /// <summary>
    /// The signed-in account, kept in account.json in the working folder so that a login survives
    /// a restart.
    /// </summary>
    internal abstract class AccountData
    {
        private const string FileName = "account.json";

        public abstract string DisplayName { get; set; }
        public abstract string AccountName { get; set; }
        public abstract string Ticket { get; set; }
        public abstract string BanReason { get; set; }

        // A missing or unreadable file gives an empty account.
        public static T Load<T>() where T : AccountData, new()
        {
            try
            {
                return JsonSerializer.Deserialize<T>(File.ReadAllText(FileName)) ?? new T();
            }
            catch (Exception)
            {
                return new T();
            }
        }

        public void Save() => File.WriteAllText(FileName, JsonSerializer.Serialize(this, GetType()));
    }
}
