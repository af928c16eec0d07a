// STAND-IN: not the real servers. One small program, own code, that serves on 127.0.0.1 what
// Eldelin talks to, so that its jobs can run on this machine: the Kart endpoint (/kart), the
// support upload endpoint (/upload), the update server (/update/ and /packages/NAME) and the
// remote support server (a WebSocket on /support, and a plain TCP port for mootcp). It keeps what
// it gets in a folder and prints one line for each thing it handles. Remote support requests are
// typed on standard input, one a line: NAME [json].

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ServicesStub
{
    public class ServicesStub
    {
        HttpListener _http = new HttpListener();
        TcpListener _tcp;
        int _port;
        string _folder;
        string _namespace;
        Action<string> _print;
        string _uploadname;
        Func<byte[], Task> _send;
        int _nextid;

        public ServicesStub(int port, int mooport, string folder, string ns, Action<string> print)
        {
            _port = port;
            _tcp = new TcpListener(IPAddress.Loopback, mooport);
            _folder = folder;
            _namespace = ns;
            _print = print;
            Directory.CreateDirectory(folder);
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _http.Start();
            _tcp.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var cx = await _http.GetContextAsync();
                    _ = Task.Run(() => _Handle(cx));
                }
            });
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _tcp.AcceptTcpClientAsync();
                    _ = Task.Run(() => _MooTcp(client));
                }
            });
        }

        async Task _Handle(HttpListenerContext cx)
        {
            var req = cx.Request;
            var res = cx.Response;
            try
            {
                var path = req.Url.AbsolutePath;
                if (path == "/support" && req.IsWebSocketRequest)
                {
                    await _MooWebSocket((await cx.AcceptWebSocketAsync(null)).WebSocket);
                    return;
                }
                if (path == "/kart" && req.HttpMethod == "POST")
                    res.StatusCode = _Kart(req);
                else if (path == "/upload")
                    res.StatusCode = _Upload(req);
                else if (path == "/update/" && req.HttpMethod == "GET")
                    _Update(req, res);
                else if (path.StartsWith("/packages/") && req.HttpMethod == "GET")
                    _Package(path.Substring("/packages/".Length), res);
                else
                    res.StatusCode = 404;
            }
            catch (Exception e)
            {
                _print("error: " + e.Message);
                res.StatusCode = 500;
            }
            res.Close();
        }

        string _Body(HttpListenerRequest req)
        {
            using (var sr = new StreamReader(req.InputStream))
                return sr.ReadToEnd();
        }

        int _Kart(HttpListenerRequest req)
        {
            if (string.IsNullOrEmpty(req.QueryString["zalsabex_auth_token"]))
            {
                _print("kart: no token, 401");
                return 401;
            }
            var body = _Body(req);
            File.AppendAllText(Path.Combine(_folder, "kart.log"), body);
            var records = body.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            _print("kart: " + records.Count + " records" + string.Concat(records.Select(r => "\n  " + r)));
            return 200;
        }

        int _Upload(HttpListenerRequest req)
        {
            var action = req.QueryString["action"];
            if (action == "init")
            {
                _uploadname = Path.GetFileName(req.QueryString["filename"]);
                _print("upload: init " + _uploadname);
            }
            else if (action == "starting")
            {
                _print("upload: starting, size " + req.QueryString["size"]);
            }
            else if (action == "upload" && req.HttpMethod == "PUT" && _uploadname != null)
            {
                using (var f = File.Create(Path.Combine(_folder, _uploadname)))
                    req.InputStream.CopyTo(f);
                _print("upload: stored " + _uploadname);
            }
            else
            {
                _print("upload: bad action " + action);
                return 400;
            }
            return 200;
        }

        // update.txt holds the offered update: machineversion=, displayversion=, branch=, priority=,
        // type=, package=NAME, and changelog= with the log's lines last.
        void _Update(HttpListenerRequest req, HttpListenerResponse res)
        {
            var file = Path.Combine(_folder, "update.txt");
            var lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            string machineversion = _Value(lines, "machineversion="), branch = _Value(lines, "branch=");
            int offered, current;
            if (lines.Length == 0 || branch != req.QueryString["branch"] ||
                int.TryParse(machineversion, out offered) && int.TryParse(req.QueryString["version"], out current) && offered <= current)
            {
                _print("update: " + req.Url.Query + " -> 204");
                res.StatusCode = 204;
                return;
            }
            var body = "updateurl=http://127.0.0.1:" + _port + "/packages/" + _Value(lines, "package=") + "\n" +
                string.Join("\n", lines.Where(l => !l.StartsWith("package="))) + "\n";
            _print("update: " + req.Url.Query + " -> 200, machineversion " + machineversion);
            _Write(res, Encoding.UTF8.GetBytes(body));
        }

        static string _Value(string[] lines, string key)
        {
            var line = lines.FirstOrDefault(l => l.StartsWith(key));
            return line == null ? null : line.Substring(key.Length).Trim();
        }

        void _Package(string name, HttpListenerResponse res)
        {
            var file = Path.Combine(_folder, Path.GetFileName(name));
            if (!File.Exists(file))
            {
                _print("package: " + name + " 404");
                res.StatusCode = 404;
                return;
            }
            _print("package: " + name);
            _Write(res, File.ReadAllBytes(file));
        }

        static void _Write(HttpListenerResponse res, byte[] bytes)
        {
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // Moo framing, as Eldelin writes it down: a header line "VERB NAME ID CONTENTTYPE LENGTH"
        // ("-" for no content type), then LENGTH bytes of body.

        async Task _MooWebSocket(WebSocket ws)
        {
            _print("moo: ws client connected");
            Func<byte[], Task> send = bytes => ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, CancellationToken.None);
            _send = send;
            try
            {
                var buf = new byte[8192];
                while (true)
                {
                    var ms = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                        ms.Write(buf, 0, r.Count);
                    } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
                    if (r.MessageType == WebSocketMessageType.Close)
                        break;
                    ms.Position = 0;
                    await _ReadAnswer(ms);
                }
            }
            catch (Exception)
            {
            }
            Interlocked.CompareExchange(ref _send, null, send);
            _print("moo: client went away");
        }

        async Task _MooTcp(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                Func<byte[], Task> send = null;
                try
                {
                    var ns = new byte[Encoding.UTF8.GetByteCount(_namespace)];
                    await stream.ReadExactlyAsync(ns, 0, ns.Length);
                    var id = new byte[16];
                    await stream.ReadExactlyAsync(id, 0, 16);
                    _print("moo: mootcp client connected, namespace " + Encoding.UTF8.GetString(ns) + ", id " + new Guid(id));
                    send = bytes => stream.WriteAsync(bytes, 0, bytes.Length);
                    _send = send;
                    while (await _ReadAnswer(stream))
                    {
                    }
                }
                catch (Exception)
                {
                }
                Interlocked.CompareExchange(ref _send, null, send);
                _print("moo: client went away");
            }
        }

        async Task<bool> _ReadAnswer(Stream s)
        {
            var header = new List<byte>();
            var b = new byte[1];
            while (await s.ReadAsync(b, 0, 1) == 1 && b[0] != '\n')
                header.Add(b[0]);
            var fields = Encoding.ASCII.GetString(header.ToArray()).Split(' ');
            if (fields.Length != 5)
                return false;
            var body = new byte[int.Parse(fields[4])];
            await s.ReadExactlyAsync(body, 0, body.Length);
            _print("moo: " + fields[0] + " " + fields[1] + " " + Encoding.UTF8.GetString(body));
            return true;
        }

        /// <summary>
        /// Sends a request, "NAME [json]", to the remote support client that connected last.
        /// </summary>
        public void SendRequest(string line)
        {
            var space = line.IndexOf(' ');
            var name = space < 0 ? line : line.Substring(0, space);
            var json = space < 0 ? "" : line.Substring(space + 1).Trim();
            var body = Encoding.UTF8.GetBytes(json);
            var header = string.Format("REQUEST {0} {1} {2} {3}\n", name, Interlocked.Increment(ref _nextid), json == "" ? "-" : "application/json", body.Length);
            var send = _send;
            if (send == null)
            {
                _print("moo: no client");
                return;
            }
            send(Encoding.ASCII.GetBytes(header).Concat(body).ToArray()).Wait();
            _print("moo: sent " + name);
        }

        static string _Arg(string[] args, string name, string otherwise)
        {
            var arg = args.FirstOrDefault(a => a.StartsWith("--" + name + "="));
            return arg == null ? otherwise : arg.Substring(name.Length + 3);
        }

        public static void Main(string[] args)
        {
            var stub = new ServicesStub(int.Parse(_Arg(args, "port", "8765")), int.Parse(_Arg(args, "mooport", "8766")),
                _Arg(args, "folder", "stub-data"), _Arg(args, "namespace", "support"), Console.WriteLine);
            stub.Start();
            Console.WriteLine("listening on 127.0.0.1: http " + _Arg(args, "port", "8765") + ", mootcp " + _Arg(args, "mooport", "8766"));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    stub.SendRequest(line.Trim());
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
