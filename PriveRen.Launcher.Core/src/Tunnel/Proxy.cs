/*
 * Listens on a loopback port chosen by the OS. For each accepted connection it opens a WebSocket
 * to a relay, taken from the PRIVEREN_RELAY environment variable or a built-in default. Bytes are
 * then pumped both ways through WebSocketBinaryStream until one direction ends. Start must run
 * before Port is read. The accept loop and every session run on thread-pool tasks, and their
 * errors are only logged.
 */
using System;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PriveRen.Launcher.Core.Tunnel
{
    internal class Proxy
    {
        private readonly ILogger logger;
        private TcpListener listener;

        /// <summary>
        /// Reads the bound endpoint, so it is only valid after Start has created the listener.
        /// </summary>
        public int Port => ((IPEndPoint) listener.LocalEndpoint).Port;

        public Proxy(ILogger logger)
        {
            this.logger = logger;
        }

        public void Start()
        {
            // Loopback keeps the port reachable from this machine only; port 0 asks the OS for any
            // free port.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();

            Task.Run(async () =>
            {
                // The loop never exits; an accept failure is logged and the next accept is
                // attempted.
                while (true)
                {
                    try
                    {
                        var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                        // Each session runs on its own task, so the next connection is accepted at once.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                client.NoDelay = true;
                                var stream = client.GetStream();
                                // Each game connection gets its own relay WebSocket, so sessions
                                // share no socket state.
                                var webSocketClient = new ClientWebSocket();
                                try
                                {
                                    var webSocketStream = new WebSocketBinaryStream(webSocketClient);
                                    await webSocketClient.ConnectAsync(new Uri(Environment.GetEnvironmentVariable("PRIVEREN_RELAY") ?? "ws://relay.example:2095"), CancellationToken.None).ConfigureAwait(false);
                                    var relayToGameTask = webSocketStream.CopyToAsync(stream);
                                    var gameToRelayTask = stream.CopyToAsync(webSocketStream);
                                    // The session ends as soon as either copy finishes; the other
                                    // copy is not awaited.
                                    await Task.WhenAny(relayToGameTask, gameToRelayTask).ConfigureAwait(false);
                                    // The close handshake is sent only when the game side ended
                                    // first; if the relay ended first, the socket is disposed
                                    // without CloseAsync.
                                    if (gameToRelayTask.IsCompleted)
                                        await webSocketClient.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                                }
                                finally
                                {
                                    webSocketClient.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.LogError(ex, "WebSocket tunnel exception");
                            }
                            finally
                            {
                                // Closes the game's connection and its stream too.
                                client.Dispose();
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "WebSocket tunnel exception");
                    }
                }
            });
        }
    }
}
