/*
 * Starts the game from a logged-in, installed stand and checks two sides of the launcher.
 * HandleMessage answers the client's numbered requests directly. The tunnel, whose port the server
 * list hands out, carries each local TCP connection through the portal's relay.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PriveRen.Launcher.Core.ClientLauncher;
using Xunit;

namespace PriveRen.Launcher.Tests;

public class PlayTests
{
    // The game as Play starts it, with the tunnel the launcher opens for it.
    private static async Task<Core.ClientLauncher.Launcher> LaunchAsync()
    {
        await Stand.LogInAsync("player");
        await Stand.InstallAsync();
        return (Core.ClientLauncher.Launcher) await Stand.NewLauncher().LaunchAsync("../TERA");
    }

    [Fact]
    public async Task GameMessages_AnswerAccountTicketAndServersThroughTheTunnel()
    {
        using var game = await LaunchAsync();

        // Each answered request id comes back one higher: 1 gives 2 with the account name in
        // UTF-16, and 3 gives 4 with the ticket in UTF-8.
        Assert.Equal((2u, Encoding.Unicode.GetBytes("1001")), game.HandleMessage(1, []));
        Assert.Equal((4u, Encoding.UTF8.GetBytes("ticket-1001")), game.HandleMessage(3, []));
        // The four payload bytes hold a uint that comes back as the list's sort criterion.
        var (id, data) = game.HandleMessage(5, BitConverter.GetBytes(3u)).Value;
        var serverList = ServerList.Parser.ParseFrom(data);
        Assert.Equal(6u, id);
        Assert.Equal(3u, serverList.SortCriterion);
        Assert.Equal("Stand-in", Encoding.Unicode.GetString(serverList.Servers[0].Name.ToByteArray()));
        Assert.All(serverList.Servers, server => Assert.Equal(0x7F000001u, server.Address));
        // An id with no answer gives null.
        Assert.Null(game.HandleMessage(7, []));

        await game.WaitExitAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Tunnel_CarriesBytesThroughTheRelay_ForEachConnection_AndClosesOnesItCannotCarry()
    {
        using var game = await LaunchAsync();
        var port = (int) ServerList.Parser.ParseFrom(game.HandleMessage(5, new byte[4]).Value.Data).Servers[0].Port;

        async Task<TcpClient> CarriedAsync()
        {
            var connection = new TcpClient();
            await connection.ConnectAsync(IPAddress.Loopback, port);
            // The portal's relay sends each binary frame back, so the same bytes return.
            var sent = Encoding.ASCII.GetBytes("game traffic");
            await connection.GetStream().WriteAsync(sent);
            var received = new byte[sent.Length];
            await connection.GetStream().ReadExactlyAsync(received).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(sent, received);
            return connection;
        }
        // A second connection is carried while the first is still open.
        using var first = await CarriedAsync();
        using var second = await CarriedAsync();

        // A relay that refuses the WebSocket: the game's connection is closed, not left open.
        var relay = Environment.GetEnvironmentVariable("PRIVEREN_RELAY");
        Environment.SetEnvironmentVariable("PRIVEREN_RELAY", relay + "/missing");
        try
        {
            using var refused = new TcpClient();
            await refused.ConnectAsync(IPAddress.Loopback, port);
            // A read of 0 bytes means the tunnel closed the connection.
            Assert.Equal(0, await refused.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            // Restored in finally so later tests reach the working relay.
            Environment.SetEnvironmentVariable("PRIVEREN_RELAY", relay);
        }
    }
}
