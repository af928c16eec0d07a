// A host of Eldelin, as a short example. Start the stand-in first; the README gives both commands.
using System;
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
            Debug.UserId = "user1";
            Debug.Version = new Eldelin.Version(100, "1.0", "stable");
            Debug.Token = "example-token";
            Utils.AppNameWithModifier = "EldelinExample";

            // Kart posts what an earlier run left at start-up; this record waits for the next one.
            ZalsabexKart.Instance.LogEvent(Debug.UserId, new JDictionary { { "event", "started" } });

            RemoteSupportCommands.Instance.Register("systeminfo", (cx, msg) => cx.Complete("systeminfo", new JDictionary { { "systeminfo", RemoteSupport.GetSystemInfo() } }));
            var supporturl = EldelinCommandLine.Get("supporturl");
            if (supporturl != null)
                new RemoteSupport(supporturl);

            // Each event is printed; an offered update is downloaded, then installed.
            var updater = Updater.Instance;
            updater.Product = "EldelinExample";
            updater.UpdateAvailable += u => { Console.WriteLine("update available: " + u.Version.DisplayVersion + ", " + u.Type); updater.DownloadUpdate(u); };
            updater.UpdateNotNeeded += () => Console.WriteLine("no update needed");
            updater.ScanFailed += e => Console.WriteLine("update scan failed: " + e.Message);
            updater.DownloadProgressChanged += (u, percent) => Console.WriteLine("downloaded " + percent + "%");
            updater.DownloadCompleted += u => { Console.WriteLine("download completed"); updater.InstallUpdate(u); };
            updater.DownloadFailed += (u, e) => Console.WriteLine("download failed: " + e.Message);
            updater.InstallCompleted += u => Console.WriteLine("update " + u.Version.DisplayVersion + " installed");
            updater.InstallFailed += (u, e) => Console.WriteLine("install failed: " + e.Message);
            updater.ScanOnce(Debug.SerialNumber, Debug.UserId, "example", "stable", Debug.Version);

            Console.WriteLine("Enter quits; with -supporturl=, type 'systeminfo' or 'exit' in the stand-in");
            Console.ReadLine();
        }
    }
}
