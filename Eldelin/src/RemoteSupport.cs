/*
 * Opens a link to a remote support server over a WebSocket ("ws"/"wss") or a raw "mootcp" socket
 * and serves the named requests the server sends. The message "exit" drops the link, and any other
 * name is dispatched through RemoteSupportCommands. Connection failure, a disconnect and "exit"
 * all end in Dispose, which releases the shared MooConnection. Extension methods build JSON
 * replies and parse JSON request content, and GetSystemInfo gathers shell command output.
 * RemoteSupportUploader sends a file in three HTTP calls: Start posts "init", then Finish posts
 * "starting" and PUTs the bytes.
 */
using System;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net;
using System.Threading;
using System.Text;
using System.Timers;
using System.Collections.Generic;
using System.IO;
using Base;
using Zalsabex.Moo;

namespace Eldelin
{
	public class RemoteSupport
	{
		private string                 _url;
		/// <summary>
		/// Stays null until a connection succeeds, and is reset to null by Dispose.
		/// </summary>
		private MooConnection   _moo;

		public RemoteSupport(string url)
		{
		    _url = url;

		    // Set up connection to remote support server
		    Uri uri = new Uri(url);
            // The connection is set up on a background task, so the constructor returns before it
            // finishes and any failure is only logged and ends in Dispose.
            System.Threading.Tasks.Task.Run(async () =>
                {
                    TcpClient tcp = null;
                    try {
                        if (uri.Scheme == "ws" || uri.Scheme == "wss") {

                            // Raises the concurrent connection limit for this URI's service point
                            // to 20.
                            ServicePointManager.FindServicePoint(uri).ConnectionLimit = 20;

                            var ws = new ClientWebSocket();
                            // The token cancels after 5000 ms, so a connect that hangs throws into
                            // the catch below.
                            await ws.ConnectAsync(uri, new CancellationTokenSource(5000).Token);
                            _moo = new MooConnection(new MooClientWebSocketTransport(ws));

                        } else if (uri.Scheme == "mootcp") {
                            // This constructor connects synchronously, and a refused connection
                            // throws into the catch.
                            tcp = new TcpClient(uri.Host, uri.Port);
                            // The path is expected to be "/<namespace>/<id>"; a path with no
                            // second segment makes seg[1] throw, which the catch turns into
                            // closing the socket and Dispose.
                            string[] seg = uri.AbsolutePath.Substring(1).Split ('/');
                            // The handshake sends the namespace's UTF-8 bytes with no length
                            // prefix or terminator, followed by the 16 bytes of the decoded GUID.
                            var ns = System.Text.Encoding.UTF8.GetBytes(seg[0]);
                            await tcp.GetStream().WriteAsync(ns, 0, ns.Length);
                            Guid metaid;
                            // An id that does not decode closes the socket and disposes without
                            // logging anything.
                            if( !UID.TryDecodeGUID(seg[1], out metaid ) ) {
                                tcp.Close();
                                Dispose();
                                return;
                            }
                            await tcp.GetStream().WriteAsync(metaid.ToByteArray(), 0, 16);
                            _moo = new MooConnection( new MooSocketTransport(tcp.Client) );
                        }

						// With any other scheme _moo is still null here, so this access throws and
						// the catch logs the failure and disposes.
						_moo.RequestReceived += ev_command;
						_moo.Disconnected += _ => Dispose();
						_moo.Start();

                    } catch (Exception e) {
						Log.WriteException("[clientsupport] connecting to " + _url + " failed:", e);
						if (tcp != null) tcp.Close();
						Dispose();
                    }
                });
        }

        void Dispose()
		{
            // Exceptions from the connection's Dispose are swallowed, and _moo is cleared anyway,
            // so repeated calls do no harm.
            try             { if (_moo != null) { _moo.Dispose(); } } catch {}
			_moo = null;
		}



        /// <summary>
        /// A name missing from RemoteSupportCommands is answered with "InvalidRequest". An
        /// exception from the lookup or the command is answered with "UnexpectedError" carrying the
        /// message and stack trace. "exit" disposes the link without completing the request.
        /// </summary>
        void ev_command(MooRequestContext cx, MooMessage msg)
        {
            try {

                var cmd = msg.Name;

                if( cmd == "exit" ) {
                    Dispose();

                } else {
				    var cc = RemoteSupportCommands.Instance.Get(cmd);
				    if( cc == null )
                        cx.Complete("InvalidRequest");
                    else
                        cc.Action(cx, msg);
                }
            } catch( Exception e ) {
                cx.Complete("UnexpectedError", new JDictionary { { "message", e.Message }, { "stacktrace", e.StackTrace } } );
            }
        }

        /// <summary>
        /// The result always records the command and its arguments. It adds the exit code, adds
        /// stdout and stderr only when they hold more than whitespace, and adds "error" if the
        /// process cannot be run; for example, run("df", "-h") gives command "df", args "-h",
        /// exitcode and stdout.
        /// </summary>
        static JDictionary run( string cmd, string args )
        {
            var r = new JDictionary();
            r["command"] = cmd;
            r["args"] = args;
            try {
                string stdout;
                string stderr;
                r["exitcode"] = Utils.RunProcess(cmd, args, out stdout, out stderr);
                if( !string.IsNullOrWhiteSpace(stdout) )
                    r["stdout"] = stdout;
                if( !string.IsNullOrWhiteSpace(stderr) )
                    r["stderr"] = stderr;
            } catch (Exception e) {
                r["error"] = e.Message;
            }
            return r;
        }

        /// <summary>
        /// Entries keep the order of the calls below. Each run catches its own failures, so one
        /// failing command adds an entry with "error" and does not stop the rest.
        /// </summary>
        public static JList GetSystemInfo()
        {
            var ret = new JList();
            try {
                ret.Add( run("uptime", null) );
                ret.Add( run("df", "-h") );
                ret.Add( run("mount", null) );
                ret.Add( run("ls", "-l /sys/block/") );
                ret.Add( run("ifconfig", "-a") );
                ret.Add( run("netstat", "-na") );
                ret.Add( run("netstat", "-nr") );
                ret.Add( run("aplay", "-l") );
                ret.Add( run("cat", "/proc/asound/card*/stream0") );
                ret.Add( run("cat", "/proc/asound/card1/stream0") );
                ret.Add( run("cat", "/proc/asound/card2/stream0") );
                ret.Add( run("cat", "/proc/asound/card3/stream0") );
                ret.Add( run("cat", "/proc/asound/card4/stream0") );
                ret.Add( run("cat", "/proc/asound/card5/stream0") );
                ret.Add( run("cat", "/proc/asound/card6/stream0") );
                ret.Add( run("cat", "/proc/asound/card7/stream0") );
                ret.Add( run("cat", "/proc/cpuinfo" ) );

                return ret;
            } catch (Exception e) {
                Log.WriteError( "[clientsupport] " + e.ToString() );
                // The entries gathered before the failure are still returned.
                return ret;
            }
        }
    }

    public static class MooJSONExtensions
	{
		public static JDictionary GetJDictionaryContent(this MooMessage msg)
		{
			// Only the exact content type "application/json" is accepted; a null type is reported
			// as "NULL".
			if (msg.ContentType != "application/json")
				throw new Exception(string.Format("invalid content type {0}", msg.ContentType ?? "NULL"));

			string jsontext;
			try {
				jsontext = msg.Content.AsString();
			} catch (Exception e) {
				throw new Exception(string.Format("could not parse content into a JSON object: {0}", e.Message), e);
			}

			try {
				// The cast fails when the top-level JSON value is not an object, and that failure
				// is rethrown as a plain Exception.
				return (JDictionary)JSON.JsonDecode(jsontext);
			} catch (Exception e) {
				throw new Exception("could not get content from moo message", e);
			}
		}

		public static void Complete(this MooRequestContext rcx, string name, JDictionary jd = null) {
			rcx.Complete(MakeResponse(name, jd));
		}

		public static void Continue(this MooRequestContext rcx, string name, JDictionary jd = null) {
			rcx.Continue(MakeResponse(name, jd));
		}

		/// <summary>
		/// A reply without a dictionary carries only its name, with no content type or body; with
		/// one, the body is single-line JSON.
		/// </summary>
		static MooMessage MakeResponse(string name, JDictionary jd = null)
		{
		   var responsemsg = new MooMessage { Name = name };
			if(jd != null) {
				responsemsg.ContentType = "application/json";
				responsemsg.Content.Set(jd.ToOneLine());
			}

			return responsemsg;
		}
	}


	public class RemoteSupportUploader
	{
		private string 	    _filename;
		private string	   			 	    _uploadurl;

		public RemoteSupportUploader( string filename, string uploadurl )
		{
			_filename = filename;
			_uploadurl = uploadurl;
		}

		/// <summary>
		/// Exceptions from the request reach the caller, and the response is disposed without its
		/// status being checked.
		/// </summary>
		public async System.Threading.Tasks.Task Start()
		{
			using (await EasyHttp.QueryAsync(EasyHttp.HttpMethod.Post, new EasyHttp.Params { Trace = EldelinCommandLine.Get("pushtrace") != null, Url = _uploadurl, UrlQueryString = new Dictionary<string, string> { {"action", "init"}, {"filename", _filename } } })) {
			}
		}


		/// <summary>
		/// Posts "starting", then PUTs the stream as octet-stream. Any exception is logged and
		/// swallowed, so the caller cannot tell whether the upload succeeded.
		/// </summary>
		public async System.Threading.Tasks.Task Finish( Stream stream)
		{
			try {
                var querystring = new Dictionary<string, string> { { "action", "starting" } };
				// The size is sent only for seekable streams and is the full length regardless of
				// position; a 1,048,576-byte file gives size=1048576.
				if (stream.CanSeek)
					querystring["size"] = stream.Length.ToString();

				using (await EasyHttp.QueryAsync(EasyHttp.HttpMethod.Post, new EasyHttp.Params {Trace = EldelinCommandLine.Get("pushtrace") != null, Url = _uploadurl, UrlQueryString = querystring})) {
				}
    
				using (var response = await EasyHttp.QueryAsync(EasyHttp.HttpMethod.Put, new EasyHttp.Params { Trace = EldelinCommandLine.Get("pushtrace") != null, Url = _uploadurl, UrlQueryString = new Dictionary<string, string> { {"action", "upload"} }, Content = EasyHttp.ContentFromStream(stream,"application/octet-stream")})) {
             }

          } catch (Exception e) {
					Log.WriteError(e.ToString());
		  }

		}
    }



}
