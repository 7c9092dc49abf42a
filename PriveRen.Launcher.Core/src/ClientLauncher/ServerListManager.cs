using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Google.Protobuf;
using PriveRen.Launcher.Core.Services;

namespace PriveRen.Launcher.Core.ClientLauncher
{
    /// <summary>
    /// Turns the service's server list into the ServerList message the game reads. Once the
    /// tunnel runs, every server points at it.
    /// </summary>
    internal class ServerListManager
    {
        private const uint Loopback = 0x7F000001;

        private readonly ITeraService _service;
        /// <summary>
        /// Null until SetTunnelPort is called. Nothing here clears it, so after that every list
        /// points at the tunnel.
        /// </summary>
        private uint? _tunnelPort;

        public ServerListManager(ITeraService service)
        {
            _service = service;
        }

        public void SetTunnelPort(uint port) => _tunnelPort = port;

        public async Task<ServerList> GetServerListAsync()
        {
            var servers = await _service.GetServerListAsync().ConfigureAwait(false);
            var serverList = new ServerList
            {
                LastServerId = servers.Count > 0 ? servers[0].Id : 0,
                SortCriterion = 0
            };

            foreach (var server in servers)
            {
                var serverInfo = new ServerList.Types.ServerInfo
                {
                    Id = server.Id,
                    Name = ToBytes(server.Name),
                    Category = ToBytes(server.Category),
                    Title = ToBytes(server.Title),
                    Queue = ToBytes(server.Queue),
                    Population = ToBytes(server.Population),
                    Address = _tunnelPort.HasValue ? Loopback : BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(server.Address).GetAddressBytes()),
                    Port = _tunnelPort ?? server.Port,
                    Available = server.Available ? 1u : 0u,
                    UnavailableMessage = ToBytes(server.UnavailableMessage)
                };
                // With a tunnel the Host field stays unset, so only the loopback address and the
                // tunnel port describe the server.
                if (server.Host != null && !_tunnelPort.HasValue)
                    serverInfo.Host = ToBytes(server.Host);

                serverList.Servers.Add(serverInfo);
            }

            return serverList;
        }

        /// <summary>
        /// Null becomes an empty byte string; text is encoded as UTF-16 little-endian, two bytes
        /// per character.
        /// </summary>
        private static ByteString ToBytes(string text) => ByteString.CopyFrom(text ?? "", Encoding.Unicode);
    }
}
