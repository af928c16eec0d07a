/*
 * Checks a web service for a newer build, downloads the package to a temp file, and installs it by
 * extracting the package and running its installer in child processes. For some package types it
 * then reboots. A single shared Updater exposes events for each phase: scan and download callbacks
 * are posted through CallingThread to the thread that started them, while install results are
 * raised on a worker thread. Callers scan, pass the reported update to DownloadUpdate, and call
 * InstallUpdate once it is downloaded. WebUpdate carries the parsed server answer and the
 * downloaded file's path between these phases.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Reflection;
using Base;

namespace Eldelin
{
    public class Updater
    {
        /// <summary>
        /// The runtime initializes Singleton's static readonly field once, so Instance always
        /// returns the same Updater.
        /// </summary>
        public static Updater Instance { get { return Singleton.i; } }
        /// <summary>
        /// The product name sent with ScanOnce checks. It is also the folder inside server and
        /// bridge packages that holds start.sh.
        /// </summary>
        public string Product { get; set; }
		public static bool ConfigIsHeadless { get; set; }

        /// <summary>
        /// Read once at type initialization; an updaterurl value on the command line overrides the
        /// built-in address.
        /// </summary>
        private static readonly string _updater_url = EldelinCommandLine.Get("updaterurl") ?? "http://updates.example/update/";
        /// <summary>
        /// Extra query text added to every check URL. It starts empty and only ever grows.
        /// </summary>
        private static string _urlvars = "";

        /// <summary>
        /// Appends "&amp;key=val" with both parts URL-encoded. A repeated key is added again rather
        /// than replaced, so calling SetVar("a","1") twice adds "&amp;a=1&amp;a=1".
        /// </summary>
        public static void SetVar(string key, string val)
        {
            _urlvars = _urlvars + "&" + Utils.UrlEncode(key) + "=" + Utils.UrlEncode(val);
        }

        /// <summary>
        /// The private constructor together with this holder means Instance is the only way to get
        /// an Updater.
        /// </summary>
        class Singleton { internal static readonly Updater i = new Updater(); }
        Updater() { }

        #region scanning

        public event UpdateAvailableDelegate UpdateAvailable;
        public event UpdateNotNeededDelegate UpdateNotNeeded;
        public event ScanFailedDelegate ScanFailed;

        /// <summary>
        /// Runs one check on a pool thread and posts at most one of ScanFailed, UpdateAvailable or
        /// UpdateNotNeeded to the caller's thread. Unlike ScanInBackground, it neither compares
        /// versions nor remembers earlier results, so any update the server returns is reported.
        /// The product comes from Instance.Product rather than from a parameter.
        /// </summary>
        public void ScanOnce(string serial, string userid, string branding, string desired_branch, Version version)
        {
            // Captured before queuing, so the results land on the thread that called ScanOnce and
            // not on the pool thread.
            CallingThread thread = CallingThread.Current;
            ThreadUtil.QueueUserWorkItem(_ =>
            {
                try
                {
                    WebUpdate update = null;

                    try
                    {
                        WebUpdate.CheckForUpdate(serial, userid, Instance.Product, branding, desired_branch, version, out update);
                    }
                    catch (Exception ex)
                    {
                        if (ScanFailed != null)
                        {
                            thread.Post(() => ScanFailed(ex));
                        }

                        // Returning here stops a failed check from also reporting UpdateNotNeeded,
                        // since update is still null at this point.
                        return;
                    }

                    if (update != null)
                    {
                        if (UpdateAvailable != null)
                        {
                            thread.Post(() => UpdateAvailable(update));
                        }
                    }
                    else
                    {
                        if (UpdateNotNeeded != null)
                        {
                            thread.Post(() => UpdateNotNeeded());
                        }
                    }
                }
                catch (Exception e)
                {
                    // Anything else thrown in the work item is logged instead of escaping the pool
                    // thread.
                    Log.WriteException("[base/updater]", e);
                }
            });
        }

        Timer _timer;
        /// <summary>
        /// The newest update version that background scans have seen. It keeps the same update from
        /// being reported on every tick.
        /// </summary>
        Version _lastupdateversion;
        /// <summary>
        /// Repeats the check on a timer thread, asking getinfo_cb for fresh app details each time;
        /// a false return skips that tick. An update newer than the last one seen is recorded and
        /// then reported as available only if it is newer than the running version. Example: with
        /// the running build at 100 and ticks returning 105, 105, 110, the results are
        /// UpdateAvailable for 105, nothing, then UpdateAvailable for 110. An answer of 98 on a
        /// first tick gives UpdateNotNeeded.
        /// </summary>
        public void ScanInBackground(GetApplicationInfoDelegate getinfo_cb, TimeSpan interval)
        {
            CallingThread thread = CallingThread.Current;

            // Disposing the old timer stops further ticks from it, so only the newest timer keeps
            // scanning. A tick that is already running can still finish.
            if (_timer != null)
            {
                _timer.Dispose();
            }

            // The due time and the period are both the interval in milliseconds, so the first
            // check comes one full interval after this call.
            _timer = new Timer(_ =>
            {
                string serial, userid, product, branding, desired_branch;
                Version version;

                if (!getinfo_cb(out serial, out userid, out product, out branding, out desired_branch, out version))
                {
                    return;
                }

                WebUpdate update = null;

                try
                {
                    // Uses the product returned by getinfo_cb, unlike ScanOnce, which uses
                    // Instance.Product.
                    WebUpdate.CheckForUpdate(serial, userid, product, branding, desired_branch, version, out update);
                }
                catch (Exception ex)
                {
                    if (ScanFailed != null)
                    {
                        thread.Post(() => ScanFailed(ex));
                    }

                    return;
                }

                // No update from the server reports UpdateNotNeeded regardless of
                // _lastupdateversion.
                if (update == null)
                {
                    if (UpdateNotNeeded != null)
                    {
                        thread.Post(() => UpdateNotNeeded());
                    }
                }
                else if (_lastupdateversion == null || update.Version.MachineValue > _lastupdateversion.MachineValue)
                {
                    // Recorded before the comparison with the running version, so an older or
                    // equal update is also remembered and produces no event on later ticks.
                    _lastupdateversion = update.Version;

                    if (update.Version.MachineValue > version.MachineValue)
                    {
                        if (UpdateAvailable != null)
                        {
                            thread.Post(() => UpdateAvailable(update));
                        }
                    }
                    else
                    {
                        if (UpdateNotNeeded != null)
                        {
                            thread.Post(() => UpdateNotNeeded());
                        }
                    }
                }
            }, null, (int)interval.TotalMilliseconds, (int)interval.TotalMilliseconds);
        }

        #endregion

        #region downloading

        public event DownloadCompletedDelegate DownloadCompleted;
        public event DownloadProgressChangedDelegate DownloadProgressChanged;
        public event DownloadFailedDelegate DownloadFailed;

        /// <summary>
        /// Clearing the remembered version makes the next background tick treat the server's update
        /// as new and report it again.
        /// </summary>
        public void ResetUpdate()
        {
            // this is needed for QA and developers to make sure the update bar goes away when they force the next update
            _lastupdateversion = null;
        }

        /// <summary>
        /// Only updates that a scan created can be downloaded; anything else throws
        /// ArgumentException. The event handlers are passed with their current values, so
        /// subscribers added after this call are not told about this download.
        /// </summary>
        public void DownloadUpdate(Update update)
        {
            if (update is WebUpdate)
            {
                (update as WebUpdate).Download(DownloadCompleted, DownloadFailed, DownloadProgressChanged);
            }
            else
            {
                throw new ArgumentException("update");
            }
        }
        #endregion

        #region installing

        public event InstallCompletedDelegate InstallCompleted;
        public event InstallFailedDelegate InstallFailed;

        /// <summary>
        /// Runs on a pool thread. It extracts the package into a fresh temp folder, runs its
        /// installer, reboots for some types, and then deletes the folder and the package in a
        /// finally block. InstallCompleted and InstallFailed are raised directly on that pool
        /// thread rather than posted.
        /// </summary>
        public void InstallUpdate(Update update)
        {
            ThreadUtil.QueueUserWorkItem(_ =>
            {
                try
                {
                    // This throw is outside the inner try, so an update that is not yet downloaded
                    // reaches only the outer catch and is logged; InstallFailed is not raised.
                    if (!update.IsDownloaded)
                    {
                        throw new InvalidOperationException("update must be downloaded before it can be installed");
                    }

                    // A failed cast here also throws outside the inner try, so it too is only
                    // logged.
                    var wup = (WebUpdate)update;
                    // Holds the exit code of the last child process run. The next stage runs only
                    // when this is 0.
                    int exitcode = -1;

                    try
                    {
                        Log.WriteInfo("[base/updater] Installing update");

                        // ZALSABEX_INSTALL_TMPDIR, when set and non-empty, overrides the system
                        // temp folder. The GUID subfolder keeps each install's extracted files
                        // apart.
                        var tmpdir = Environment.GetEnvironmentVariable("ZALSABEX_INSTALL_TMPDIR");
                        if (string.IsNullOrEmpty(tmpdir))
                            tmpdir = Path.GetTempPath();
                        tmpdir = Path.Combine(tmpdir, Guid.NewGuid().ToString());
                        Directory.CreateDirectory(tmpdir);

                        try
                        {
                            // Goes two directory levels up from the entry assembly's file, so
                            // /opt/x/bin/app.exe gives /opt/x. This root is passed to start.sh.
                            var zalsabex_root = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));

                            // Vendor packages are not extracted. Setting 0 lets the vendor install
                            // step run on the downloaded file directly.
                            if (wup.Type == UpdateType.Vendor)
                            {
                                exitcode = 0;
                            }
                            else
                            {
                                // extract the update package
                                using (var tar = new ChildProcess())
                                {
                                    // Extracts only the one entry that the next step runs:
                                    // Product/start.sh for server and bridge packages, and install
                                    // for the other listed types.
                                    tar.StartInfo.FileName = "tar";

                                    if (wup.Type == UpdateType.ZalsabexServer)
                                    {
                                        // Each ' becomes '\'' so that a quote inside a path closes
                                        // the single-quoted span, adds an escaped quote, and
                                        // reopens the span, following the usual shell quoting
                                        // rule.
                                        tar.StartInfo.Arguments = String.Format(
                                            "xf '{0}' -C '{1}' {2}/start.sh",
                                            wup.PathOnDisk.Replace("'", "'\\''"),
                                            tmpdir.Replace("'", "'\\''"),
                                            Product
                                        );
                                    }
                                    else if (wup.Type == UpdateType.ZalsabexBridge)
                                    {
                                        tar.StartInfo.Arguments = String.Format(
                                            "xf '{0}' -C '{1}' {2}/start.sh",
                                            wup.PathOnDisk.Replace("'", "'\\''"),
                                            tmpdir.Replace("'", "'\\''"),
                                            Product
                                        );
                                    }
                                    else if (wup.Type == UpdateType.Jalvono ||
                                             wup.Type == UpdateType.ZalsabexBox ||
                                             wup.Type == UpdateType.ZalsabexBox2 ||
                                             wup.Type == UpdateType.NAS)
                                    {
                                        tar.StartInfo.Arguments = String.Format(
                                            "xf '{0}' -C '{1}' install",
                                            wup.PathOnDisk.Replace("'", "'\\''"),
                                            tmpdir.Replace("'", "'\\''")
                                        );
                                    }
                                    else
                                    {
                                        // An unknown type throws before tar starts. The finally
                                        // block removes the temp folder and the package, and the
                                        // inner catch then raises InstallFailed.
                                        throw new Exception("invalid update type: " + wup.Type);
                                    }

                                    tar.StartInfo.UseShellExecute = false;
                                    tar.StartInfo.RedirectStandardOutput = true;
                                    tar.StartInfo.RedirectStandardError = true;

                                    tar.Start();

                                    // Each redirected stream is handed to Utils.DumpProcessStream
                                    // with a callback that writes its lines to the trace log,
                                    // tagged with their source.
                                    Utils.DumpProcessStream(tar.StandardError, s => Log.WriteTrace("[base/updater tar stderr] " + s.TrimEnd()));
                                    Utils.DumpProcessStream(tar.StandardOutput, s => Log.WriteTrace("[base/updater tar stdout] " + s.TrimEnd()));

                                    tar.WaitForExit();

                                    // A non-zero tar exit code skips the install script and ends
                                    // in InstallFailed with that code.
                                    exitcode = tar.ExitCode;
                                }
                            }

                            if (exitcode == 0)
                            {
                                // run the update script
                                using (var updater = new ChildProcess())
                                {
                                    // Server and bridge packages run the extracted start.sh with
                                    // --update, the package path and the root folder. Vendor runs
                                    // a fixed system script on the package. Jalvono, ZalsabexBox,
                                    // ZalsabexBox2 and NAS run the extracted install file with the
                                    // package path.
                                    if (wup.Type == UpdateType.ZalsabexServer)
                                    {
                                        // The temp folder combined with Product/start.sh is where
                                        // tar placed the extracted entry.
                                        updater.StartInfo.FileName = Path.Combine(tmpdir, Product + "/start.sh");
                                        updater.StartInfo.Arguments = String.Format(
                                            "--update '{0}' '{1}'",
                                            wup.PathOnDisk.Replace("'", "'\\''"),
                                            zalsabex_root.Replace("'", "'\\''")
                                        );
                                    }
                                    else if (wup.Type == UpdateType.Vendor)
                                    {
                                        updater.StartInfo.FileName = "/zalsabex/sys/roonconfig/installvendor";
                                        updater.StartInfo.Arguments = String.Format(
                                            "'{0}'",
                                            wup.PathOnDisk.Replace("'", "'\\''")
                                        );
                                    }
                                    else if (wup.Type == UpdateType.ZalsabexBridge)
                                    {
                                        updater.StartInfo.FileName = Path.Combine(tmpdir, Product + "/start.sh");
                                        updater.StartInfo.Arguments = String.Format(
                                            "--update '{0}' '{1}'",
                                            wup.PathOnDisk.Replace("'", "'\\''"),
                                            zalsabex_root.Replace("'", "'\\''")
                                        );
                                    }
                                    else if (wup.Type == UpdateType.Jalvono ||
                                             wup.Type == UpdateType.ZalsabexBox ||
                                             wup.Type == UpdateType.ZalsabexBox2 ||
                                             wup.Type == UpdateType.NAS)
                                    {
                                        updater.StartInfo.FileName = Path.Combine(tmpdir, "install");
                                        updater.StartInfo.Arguments = String.Format(
                                            "'{0}'",
                                            wup.PathOnDisk.Replace("'", "'\\''")
                                        );
                                    }

                                    updater.StartInfo.UseShellExecute = false;
                                    updater.StartInfo.RedirectStandardOutput = true;
                                    updater.StartInfo.RedirectStandardError = true;

                                    updater.Start();

                                    Utils.DumpProcessStream(updater.StandardError, s => Log.WriteTrace("[base/" + wup.Type + " updater script stderr] " + s.TrimEnd()));
                                    Utils.DumpProcessStream(updater.StandardOutput, s => Log.WriteTrace("[base/" + wup.Type + " updater script stdout] " + s.TrimEnd()));

                                    updater.WaitForExit();

                                    exitcode = updater.ExitCode;
                                }

                                // Only ZalsabexBox, Jalvono and Vendor reboot, and only after
                                // their script exits with 0.
                                if (wup.Type == UpdateType.ZalsabexBox || wup.Type == UpdateType.Jalvono || wup.Type == UpdateType.Vendor)
                                {
                                    if (exitcode == 0)
                                    {
                                        using (var child = new ChildProcess())
                                        {
                                            child.StartInfo.FileName = "reboot";
                                            child.StartInfo.Arguments = "";

                                            child.StartInfo.UseShellExecute = false;
                                            child.StartInfo.RedirectStandardOutput = true;
                                            child.StartInfo.RedirectStandardError = true;

                                            child.Start();

                                            Utils.DumpProcessStream(child.StandardError, s => Log.WriteTrace("[base/updater reboot stderr] " + s.TrimEnd()));
                                            Utils.DumpProcessStream(child.StandardOutput, s => Log.WriteTrace("[base/updater reboot stdout] " + s.TrimEnd()));

                                            child.WaitForExit();

                                            // The reboot command's own exit code becomes the final
                                            // result, so a failing reboot command leads to
                                            // InstallFailed even though the script succeeded.
                                            exitcode = child.ExitCode;
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Errors during cleanup are swallowed, so they cannot replace the
                            // outcome of the install. The downloaded package is deleted whether
                            // the install succeeded or failed.
                            try { Directory.Delete(tmpdir, true); }
                            catch { }

                            try { File.Delete(wup.PathOnDisk); }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from extraction, the scripts, or the type check end here,
                        // with InstallFailed called on the pool thread.
                        InstallFailed(update, ex);
                        return;
                    }

                    if (exitcode == 0)
                    {
                        wup.IsInstalled = true;
                        InstallCompleted(update);
                    }
                    else
                    {
                        // For example, a script that exits with 3 gives "update installer exited
                        // with 3".
                        InstallFailed(update, new Exception("update installer exited with " + exitcode));
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException("[base/updater]", e);
                }
            });
        }
        #endregion

        /// <summary>
        /// An update as reported by the check service. Load fills its fields from the response, a
        /// finished Download sets PathOnDisk, and InstallUpdate sets IsInstalled.
        /// </summary>
        private class WebUpdate : Update
        {
            public UpdatePriority Priority { get; private set; }
            public UpdateType Type { get; private set; }
            public Version Version { get; private set; }
            public string Product { get; private set; }
            public string DownloadUrl { get; private set; }
            public string PathOnDisk { get; private set; }
            /// <summary>
            /// True only after a successful download, because only the completion handler sets
            /// PathOnDisk.
            /// </summary>
            public bool IsDownloaded { get { return PathOnDisk != null; } }

            public bool IsInstalled { get; set; }

            /// <summary>
            /// Builds the query from the app details plus any SetVar pairs, then lets Load fetch
            /// and parse the answer. It returns true with update set when the service answers 200,
            /// and false with update null on 204. Other answers and network errors throw.
            /// </summary>
            public static bool CheckForUpdate(string serial, string userid, string product, string branding, string desired_branch, Version version, out WebUpdate update)
            {
                // curbranch and version describe the running build, while branch is the one being
                // asked for.
                string url = string.Format(
                    _updater_url + "?v=2&serial={0}&userid={1}&platform={2}&product={3}&branding={4}&curbranch={5}&version={6}&branch={7}",
                    Utils.UrlEncode(serial),
                    // userid may be null, UrlEncode needs a string
                    Utils.UrlEncode(userid ?? ""),
                    Utils.UrlEncode(Base.Utils.Platform),
                    Utils.UrlEncode(product),
                    Utils.UrlEncode(branding),
                    Utils.UrlEncode(version.Branch),
                    Utils.UrlEncode(version.MachineValue.ToString()),
                    Utils.UrlEncode(desired_branch)
                );
                url += _urlvars;

                Log.WriteDebug("[base/updater] Checking for updates: " + url);

                var up = new WebUpdate();
                if (up.Load(url))
                {
                    update = up;
                    // The response carries no product, so it is copied from the request.
                    update.Product = product;
                    return true;
                }
                else
                {
                    update = null;
                    return false;
                }
            }

            private WebUpdate() { }

            /// <summary>
            /// Blocks until the whole response has been read, because the request never times out.
            /// </summary>
            private bool Load(string updateurl)
            {
                var request = (HttpWebRequest)WebRequest.Create(updateurl);
                request.UserAgent = UserAgentStrings.ZalsabexInternal;
                request.Method = "GET";
                request.Timeout = -1;

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Only a 200 answer carries an update. A 204 means none is available, and any
                    // other status that GetResponse returns without throwing is treated as an
                    // error.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var stream = new StreamReader(response.GetResponseStream()))
                        {
                            int machineversion = -1;
                            string displayversion = null;
                            string branch = null;

                            string line;
                            // Parses key=value lines in any order. Unknown keys are ignored, and a
                            // repeated key keeps its last value. Example: machineversion=1200 and
                            // displayversion=1.2 with no branch line give Version(1200, "1.2",
                            // null).
                            while ((line = stream.ReadLine()) != null)
                            {
                                line = line.Trim();

                                Log.WriteDebug("[base/updater] Update response: " + line);

                                // don't rely on the order of the lines
                                if (line.StartsWith("updateurl="))
                                {
                                    DownloadUrl = line.Substring("updateurl=".Length);
                                }
                                else if (line.StartsWith("machineversion="))
                                {
                                    // Convert.ToInt32 throws FormatException on a non-numeric
                                    // value, which makes the whole check fail.
                                    machineversion = Convert.ToInt32(line.Substring("machineversion=".Length));
                                }
                                else if (line.StartsWith("displayversion="))
                                {
                                    displayversion = line.Substring("displayversion=".Length);
                                }
                                else if (line.StartsWith("branch="))
                                {
                                    branch = line.Substring("branch=".Length);
                                }
                                else if (line.StartsWith("priority="))
                                {
                                    Priority = Utils.Parse<UpdatePriority>(line.Substring("priority=".Length));
                                }
                                else if (line.StartsWith("type="))
                                {
                                    Type = Utils.Parse<UpdateType>(line.Substring("type=".Length));
                                }
                                else if (line.StartsWith("changelog="))
                                {
                                    // changelog= starts free text that runs to the end of the
                                    // response, so any keys placed after it are never parsed.
                                    var sb = new StringBuilder(line.Substring("changelog=".Length) + "\n");
                                    while ((line = stream.ReadLine()) != null)
                                    {
                                        Log.WriteDebug("[base/updater] Update response: " + line);
                                        sb.AppendLine(line);
                                    }
                                }
                            }

                            // machineversion and displayversion are required. updateurl, branch,
                            // priority and type may be missing without an error here.
                            if (machineversion == -1 || displayversion == null)
                            {
                                throw new Exception("couldn't get update info");
                            }

                            Version = new Version(machineversion, displayversion, branch);
                        }

                        return true;
                    }
                    else if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        return false;
                    }
                    else
                    {
                        throw new Exception("couldn't get update info");
                    }
                }
            }

            /// <summary>
            /// Starts an asynchronous download to a uniquely named temp file and returns at once.
            /// Progress, completion and failure are posted to the caller's thread, but a failure
            /// while starting the download is reported straight away on the calling thread.
            /// </summary>
            public void Download(DownloadCompletedDelegate oncompleted, DownloadFailedDelegate onfailed, DownloadProgressChangedDelegate onprogress)
            {
                CallingThread thread = CallingThread.Current;
                var tmpdir = Environment.GetEnvironmentVariable("ZALSABEX_INSTALL_TMPDIR");
                if (string.IsNullOrEmpty(tmpdir))
                    tmpdir = Path.GetTempPath();
                // The GUID prefix makes each name unique while keeping the server's file name, so
                // a URL ending in pkg.tar gives a file named guid__pkg.tar in the temp folder.
                string tmppath = Path.Combine(tmpdir, Guid.NewGuid().ToString() + "__" + Path.GetFileName(DownloadUrl));

                // The highest percentage reported so far. The progress handler reads and updates
                // it across events.
                int lastprogress = 0;

                try
                {
                    var client = new WebClient();

                    client.DownloadFileCompleted += delegate (Object sender, System.ComponentModel.AsyncCompletedEventArgs e)
                    {
                        // The client is disposed in the completion handler because the download
                        // outlives this method.
                        client.Dispose();
                        if (e.Error != null)
                        {
                            if (onfailed != null)
                            {
                                thread.Post(() => onfailed(this, e.Error));
                            }
                        }
                        else
                        {
                            // Set only on success, which is what makes IsDownloaded true.
                            PathOnDisk = tmppath;
                            if (oncompleted != null)
                            {
                                thread.Post(() => oncompleted(this));
                            }
                        }
                    };

                    client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(delegate (Object sender, DownloadProgressChangedEventArgs e)
                    {
                        // Posts only when the percentage rises, so progress events at 3, 3 and 4
                        // produce callbacks for 3 and 4 only.
                        if (onprogress != null && e.ProgressPercentage > lastprogress)
                        {
                            lastprogress = e.ProgressPercentage;
                            thread.Post(() => onprogress(this, e.ProgressPercentage));
                        }
                    });

                    client.DownloadFileAsync(new Uri(DownloadUrl), tmppath);
                }
                catch (Exception e)
                {
                    // Called directly rather than posted, unlike the asynchronous failures.
                    if (onfailed != null)
                    {
                        onfailed(this, e);
                    }
                }
            }
        }
    }
}
