/*
 * One server entry as read from the server list JSON. ServerListManager turns it into the game's
 * ServerInfo message, parsing Address as IPv4 and using Host only when there is no tunnel.
 */
namespace PriveRen.Launcher.Core.Services
{
    internal class ServerInfo
    {
        public uint Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public string Queue { get; set; }
        public string Population { get; set; }
        public string Address { get; set; }
        public uint Port { get; set; }
        public bool Available { get; set; }
        public string UnavailableMessage { get; set; }
        public string Host { get; set; }
    }
}
