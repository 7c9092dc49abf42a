/*
 * Adapts a ClientWebSocket to Stream so that Stream.CopyToAsync can pump data between it and a TCP
 * stream. Each read returns bytes from binary messages, and each write sends the buffer as binary
 * data. Only reading and writing are supported; length, position, seek, set length and flush
 * throw.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace PriveRen.Launcher.Core.Tunnel
{
    internal class WebSocketBinaryStream : Stream
    {
        private readonly ClientWebSocket client;

        public WebSocketBinaryStream(ClientWebSocket client)
        {
            this.client = client;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length { get { throw new NotImplementedException(); } }

        public override long Position
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public override void Flush()
        {
            throw new NotImplementedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Blocks the calling thread on the async read.
            return ReadAsync(buffer, offset, count, CancellationToken.None).Result;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            WebSocketReceiveResult result;
            // Text messages are skipped; a Close message returns 0, which CopyToAsync treats as
            // end of stream. At most count bytes are received per call, so a longer message
            // arrives over several reads, and the return value can be smaller than count.
            do
            {
                result = await client.ReceiveAsync(new ArraySegment<byte>(buffer, offset, count), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                    return 0;
            } while (result.MessageType != WebSocketMessageType.Binary);

            return result.Count;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // endOfMessage is false, so successive writes are sent as fragments of one ongoing
            // binary message rather than separate messages.
            await client.SendAsync(new ArraySegment<byte>(buffer, offset, count), WebSocketMessageType.Binary, false, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
