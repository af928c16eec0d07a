// A host of Eldelin, as a short example. Start the stand-in first; the README gives both commands.
using System;
using System.Threading;
using Base;
using Eldelin;

namespace EldelinExample
{
    class Program
    {
        static void Main(string[] args)
        {
            EldelinCommandLine.Initialize(args);
            Debug.SerialNumber = "EXAMPLE-1";
            Debug.Token = "example-token";
            Debug.Version = new Eldelin.Version(100, "1.0", "stable");
            Utils.AppNameWithModifier = "EldelinExample";

            // Kart posts what an earlier run left at start-up; this record waits for the next one.
            ZalsabexKart.Instance.LogEvent("user1", new JDictionary { { "event", "started" } });

            var done = new ManualResetEvent(false);
            var updater = Updater.Instance;
            updater.Product = "EldelinExample";
            updater.UpdateAvailable += u => { Console.WriteLine("update available: " + u.Version.DisplayVersion + ", " + u.Type); done.Set(); };
            updater.UpdateNotNeeded += () => { Console.WriteLine("no update needed"); done.Set(); };
            updater.ScanFailed += e => { Console.WriteLine("update scan failed: " + e.Message); done.Set(); };
            updater.ScanOnce(Debug.SerialNumber, "user1", "example", "stable", Debug.Version);
            done.WaitOne(10000);

            RemoteSupportCommands.Instance.Register("hello", (cx, msg) => cx.Complete("hello", new JDictionary { { "from", Utils.AppNameWithModifier } }));
            var support = EldelinCommandLine.Get("support");
            if (support != null)
            {
                new RemoteSupport(support);
                Console.WriteLine("remote support: type 'hello' or 'exit' in the stand-in; Enter here quits");
                Console.ReadLine();
            }
        }
    }
}
