using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// The library keeps static state: Debug, the command line, singletons.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Eldelin.Tests
{
    /// <summary>
    /// One stand-in server for the whole run, since Updater and ZalsabexKart read their URLs once.
    /// </summary>
    static class Stub
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "eldelin-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Data = Path.Combine(Folder, "stub");
        public static readonly int Port = FreePort(), MooPort = FreePort();
        public static readonly ServicesStub.ServicesStub Server;
        static readonly List<string> _lines = new List<string>();

        static Stub()
        {
            // The stand-in shares the thread pool with the library's blocking calls (Updater's
            // timer scans each block a thread), so the pool starts with room for both.
            ThreadPool.SetMinThreads(32, 32);
            Server = new ServicesStub.ServicesStub(Port, MooPort, Data, "support", l => { lock (_lines) _lines.Add(l); });
            Server.Start();
            EldelinCommandLine.Initialize(new[] { "--karturl=" + Url("/kart"), "--updaterurl=" + Url("/update/") });
        }

        public static string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static bool Printed(string text)
        {
            lock (_lines)
                return _lines.Any(l => l.Contains(text));
        }

        public static void Clear()
        {
            lock (_lines)
                _lines.Clear();
        }

        public static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
