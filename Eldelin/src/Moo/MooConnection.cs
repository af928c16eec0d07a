// Moo framing. Each message is one header line, then its body:
//
//     VERB NAME ID CONTENTTYPE LENGTH\n
//     <LENGTH bytes of body>
//
// VERB is REQUEST (server to client), CONTINUE or COMPLETE (the client's answers, any number of
// CONTINUE then one COMPLETE); NAME is the message's name; ID is the request's id, which the
// answers repeat; CONTENTTYPE is "-" when the message has none; LENGTH is the body's byte count.
// The fields are ASCII, split by single spaces, and hold no space. Over a WebSocket each Moo
// message is one WebSocket message; over a plain socket (mootcp) the messages follow each other.

using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Base;

namespace Zalsabex.Moo
{
    public class MooContent
    {
        internal byte[] Bytes = new byte[0];

        public string AsString()
        {
            return Encoding.UTF8.GetString(Bytes);
        }

        public void Set(string s)
        {
            Bytes = Encoding.UTF8.GetBytes(s);
        }
    }

    public class MooMessage
    {
        public string Name { get; set; }
        public string ContentType { get; set; }
        public MooContent Content { get; private set; } = new MooContent();
    }

    internal class MooFrame
    {
        public string Verb;
        public string RequestId;
        public MooMessage Message;

        public byte[] ToBytes()
        {
            var header = Encoding.ASCII.GetBytes(string.Format("{0} {1} {2} {3} {4}\n", Verb, Message.Name,
                RequestId, Message.ContentType ?? "-", Message.Content.Bytes.Length));
            var bytes = new byte[header.Length + Message.Content.Bytes.Length];
            header.CopyTo(bytes, 0);
            Message.Content.Bytes.CopyTo(bytes, header.Length);
            return bytes;
        }

        /// <summary>
        /// Null when the stream ends before a message starts.
        /// </summary>
        public static async Task<MooFrame> ReadAsync(Stream s)
        {
            var header = new StringBuilder();
            var b = new byte[1];
            while (true)
            {
                if (await s.ReadAsync(b, 0, 1) == 0)
                {
                    if (header.Length == 0)
                        return null;
                    throw new EndOfStreamException("moo message cut short");
                }
                if (b[0] == '\n')
                    break;
                header.Append((char)b[0]);
            }

            var f = header.ToString().Split(' ');
            if (f.Length != 5)
                throw new InvalidDataException("bad moo header: " + header);
            var frame = new MooFrame { Verb = f[0], RequestId = f[2], Message = new MooMessage { Name = f[1] } };
            if (f[3] != "-")
                frame.Message.ContentType = f[3];
            frame.Message.Content.Bytes = new byte[int.Parse(f[4])];
            await s.ReadExactlyAsync(frame.Message.Content.Bytes, 0, frame.Message.Content.Bytes.Length);
            return frame;
        }
    }

    public abstract class MooTransport : IDisposable
    {
        /// <summary>
        /// The next whole message, or null when the other side has closed.
        /// </summary>
        internal abstract Task<MooFrame> ReceiveAsync();

        internal abstract Task SendAsync(MooFrame frame);

        public abstract void Dispose();
    }

    public class MooRequestContext
    {
        MooConnection _connection;
        string _requestid;

        internal MooRequestContext(MooConnection connection, string requestid)
        {
            _connection = connection;
            _requestid = requestid;
        }

        public void Continue(MooMessage msg)
        {
            _connection.Send(new MooFrame { Verb = "CONTINUE", RequestId = _requestid, Message = msg });
        }

        public void Complete(MooMessage msg)
        {
            _connection.Send(new MooFrame { Verb = "COMPLETE", RequestId = _requestid, Message = msg });
        }
    }

    /// <summary>
    /// After Start(), reads messages from its transport in a loop and raises RequestReceived for
    /// each request; raises Disconnected once, when the transport closes or fails.
    /// </summary>
    public class MooConnection : IDisposable
    {
        MooTransport _transport;
        object _sendlock = new object();

        public event Action<MooRequestContext, MooMessage> RequestReceived;
        public event Action<MooConnection> Disconnected;

        public MooConnection(MooTransport transport)
        {
            _transport = transport;
        }

        public void Start()
        {
            Task.Run(_ReadLoop);
        }

        async Task _ReadLoop()
        {
            try
            {
                MooFrame frame;
                while ((frame = await _transport.ReceiveAsync()) != null)
                {
                    var handler = RequestReceived;
                    if (frame.Verb == "REQUEST" && handler != null)
                        handler(new MooRequestContext(this, frame.RequestId), frame.Message);
                }
            }
            catch (Exception e)
            {
                Log.WriteDebug("[moo] connection ended: " + e.Message);
            }

            var disconnected = Disconnected;
            if (disconnected != null)
                disconnected(this);
        }

        internal void Send(MooFrame frame)
        {
            // Answers may come from any thread; the transport takes one message at a time.
            lock (_sendlock)
            {
                try
                {
                    _transport.SendAsync(frame).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Log.WriteWarning("[moo] could not send " + frame.Verb + " " + frame.Message.Name + ": " + e.Message);
                }
            }
        }

        public void Dispose()
        {
            _transport.Dispose();
        }
    }
}
