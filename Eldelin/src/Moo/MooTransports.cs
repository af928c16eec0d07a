/*
 * Two transports carry Moo frames for MooConnection. The WebSocket one gathers fragments until a
 * message ends and then parses the buffer as one frame. The socket one reads frames directly off a
 * NetworkStream, one after another. Both send what ToBytes produces, and disposing either one
 * closes its connection.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsabex.Moo
{
    /// <summary>
    /// One WebSocket message per Moo message.
    /// </summary>
    public class MooClientWebSocketTransport : MooTransport
    {
        ClientWebSocket _ws;

        public MooClientWebSocketTransport(ClientWebSocket ws)
        {
            _ws = ws;
        }

        internal override async Task<MooFrame> ReceiveAsync()
        {
            var ms = new MemoryStream();
            var buf = new byte[8192];
            WebSocketReceiveResult r;
            do
            {
                // A Close message ends reception with null, and any fragments gathered so far are
                // dropped. MooConnection's read loop treats null as the other side closing.
                r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                    return null;
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            // Rewound so that ReadAsync parses from the first byte. Any bytes beyond the length in
            // the header are left unread and discarded.
            ms.Position = 0;
            return await MooFrame.ReadAsync(ms);
        }

        /// <summary>
        /// MooConnection calls this under its send lock, so at most one send is in flight, as
        /// ClientWebSocket requires.
        /// </summary>
        internal override Task SendAsync(MooFrame frame)
        {
            return _ws.SendAsync(new ArraySegment<byte>(frame.ToBytes()), WebSocketMessageType.Binary, true, CancellationToken.None);
        }

        public override void Dispose()
        {
            _ws.Dispose();
        }
    }

    /// <summary>
    /// Moo messages back to back on a plain socket.
    /// </summary>
    public class MooSocketTransport : MooTransport
    {
        NetworkStream _stream;

        public MooSocketTransport(Socket socket)
        {
            // Passing true gives the stream ownership of the socket, so disposing the transport
            // closes the socket as well.
            _stream = new NetworkStream(socket, true);
        }

        internal override Task<MooFrame> ReceiveAsync()
        {
            // Each call reads exactly one frame from the stream. Null means the stream ended
            // cleanly between frames.
            return MooFrame.ReadAsync(_stream);
        }

        internal override Task SendAsync(MooFrame frame)
        {
            var bytes = frame.ToBytes();
            return _stream.WriteAsync(bytes, 0, bytes.Length);
        }

        public override void Dispose()
        {
            _stream.Dispose();
        }
    }
}
