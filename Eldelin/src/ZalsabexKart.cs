/*
 * Records user, broker and event updates as single-line JSON appended to a local file, and uploads
 * them in batches. The single instance is built on first access to Instance; building it sets the
 * upload URL and file path, creates the directory, starts a sync and schedules another every day.
 * Appends and the sync's move of the live file into a side file share _lock, so no record falls
 * between copy and delete. The side file is POSTed and deleted only on HTTP 200; otherwise it
 * stays and collects later moves until a sync succeeds.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;
using System.Collections.Generic;
using Base;

namespace Eldelin
{
    // This only uploads to Kart
    public class ZalsabexKart 
    {
        public static ZalsabexKart Instance { get { return Singleton.i; } }

        private string _karturl;
        private string _dbpath;
        private object _lock = new object();
        private SemaphoreSlim _writelock = new SemaphoreSlim(1, 1);
        private System.Random _r = new System.Random();
        JList _msgs = new JList();

        class Singleton
        {
            /// <summary>
            /// The explicit static constructor makes the instance be created on the first access to
            /// Instance, and the runtime runs that initialisation once.
            /// </summary>
            static Singleton() { }
            internal static readonly ZalsabexKart i = new ZalsabexKart();
        }

        private ZalsabexKart()
        {
            // The "karturl" command-line option overrides the default endpoint.
            _karturl = EldelinCommandLine.Get("karturl") ?? "https://kart.example/1/update";
            _dbpath = PathUtils.Combine(Base.Utils.GetLocalApplicationDataDirectory(), "Database", "Orbit", "kart2.db" );
            Directory.CreateDirectory(Path.GetDirectoryName(_dbpath));
            _Sync();

            CallingThread.Current.AddPeriodicTimer(TimeSpan.FromDays(1), () =>
            {
                _Sync();
                // Returning false keeps the periodic timer running.
                return false;
            });

        }

        public void UpdateUserState( string userid, JDictionary props )
        {
            System.Threading.ThreadPool.QueueUserWorkItem( (e) => 
            {
                var j = new JDictionary();
                j["what"] = "user";
                // The record is built on the worker thread, so "when" is the time the work item
                // ran, not the time of the call.
                j["when"] = DateTime.UtcNow;
                j["userid"] = userid;
                j["properties"] = props;
                _WriteLog( j );
            });
        }

        public void UpdateBrokerState( string userid, string brokerid, JDictionary props )
        {
            System.Threading.ThreadPool.QueueUserWorkItem( (e) => 
            {
                var j = new JDictionary();
                j["what"] = "broker";
                j["when"] = DateTime.UtcNow;
                j["userid"] = userid;
                j["brokerid"] = brokerid;
                j["properties"] = props;
                _WriteLog( j );
            });
        }

        public void LogEvent( string userid, JDictionary props )
        {
            System.Threading.ThreadPool.QueueUserWorkItem( (e) => 
            {
                var j = new JDictionary();
                j["what"] = "event";
                j["when"] = DateTime.UtcNow;
                j["userid"] = userid;
                j["properties"] = props;
                _WriteLog( j );
            });
        }

        private void _WriteLog( JDictionary msg )
        {
            lock( _lock ) {
                using (var fstream = File.Open (_dbpath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) {
						    // Each record ends with ",\n", so the file is a comma-separated run of
						    // objects with no enclosing brackets; two records give
						    // "{...},\n{...},\n".
						    var bytes = Encoding.UTF8.GetBytes (msg.ToOneLine () + ",\n");
						    fstream.Write(bytes, 0, bytes.Length);
						    fstream.Flush();
                }
            }
        }

        void _Sync()
        {
            System.Threading.ThreadPool.QueueUserWorkItem( async (_) =>
            {

                try {
                    // The semaphore can be awaited, unlike a lock, and it lets only one sync
                    // upload at a time.
                    await _writelock.WaitAsync();
					lock (_lock) {
						if (File.Exists(_dbpath)) {
						    // Appending keeps records in the side file left over from an earlier
						    // failed upload.
						    using (var s1 = File.Open (_dbpath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
						    using (var s2 = File.Open (_dbpath+"2", FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
						        s1.CopyTo(s2);
						    // The live file is deleted while _lock is still held, so the next
						    // append starts a new file.
						    File.Delete (_dbpath);
						}
					}

                    // Try to write collected log
					if ( File.Exists(_dbpath+"2") ) {
						using (var rfs = File.Open( _dbpath+"2", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                            using (var response = await EasyHttp.QueryAsync(EasyHttp.HttpMethod.Post, new EasyHttp.Params { 
								    Url = _karturl, 
								    UrlQueryString = new Dictionary<string, string> { {"zalsabex_auth_token", Debug.Token} },  
								    Content = EasyHttp.ContentFromStream(rfs,null) }))
							{
								// Any other status, or an exception, keeps the side file for the
								// next sync. The delete succeeds while rfs is open because it was
								// opened with FileShare.Delete.
								if (response.StatusCode == 200)
									File.Delete (_dbpath + "2");
							}
						}
					}

                } catch {
                    // response did not come back...this is going to be a constant challenge maybe, so lets just swallow for a while
                } finally {
                    _writelock.Release();
               }
            });
        }

    }
}
