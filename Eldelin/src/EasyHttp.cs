using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Base;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;

namespace Eldelin {
    /// <summary>
    /// Thin async wrapper over HttpWebRequest. Every outcome except cancellation by the caller's
    /// token comes back as an HttpResult, so callers check status codes rather than catching
    /// exceptions.
    /// </summary>
    public class EasyHttp {

        // Specializations to handle cancellation.
        // HttpWebRequest doesn't supply this primitive on its own, so we keep track
        // of the request and kill it ourselves with Abort if it has taken this long.
        //
        // Using System.Net to support .Net 4.0

        public enum HttpMethod
        {
            /// <summary>
            /// The names are upper-cased to form the HTTP verb, so renaming a member changes the
            /// method sent on the wire.
            /// </summary>
            Post=0,
            Put,
            Get,
            Delete,
        };

        /// <summary>
        /// Bag of per-request options. Any null member is skipped when the request is built.
        /// </summary>
        public class Params {

            // eg: new Uri("http://10.1.1.100:9865/storage/add")

            public string Url { get; set; }

            // query string params (ie: params after ? in the URL)
            public Dictionary<string, string> UrlQueryString { get; set; }

            // Any header we don't explicitly expose gets chucked in here, which means you
            // can set "User-Agent" in here directly. This lets us support both arbitrary
            // headers and maintain some soft concept of globally expected headers.
            //
            // As of version 3.5 I believe "Content-Type" must be set via "ContentType"
            // instead of via the Headers dictionary.

            public Dictionary<string, string> Headers { get; set; }

            // don't set opt if you're doing a GET without a payload
            public Content Content { get; set; }

            // "application/xml", "del"...
            public string AcceptType { get; set; }

            /// <summary>
            /// Sent verbatim as the Authorization header; no scheme is added.
            /// </summary>
            public string Authorization { get; set; }

            // a request can either provide an exact date or use default
            public DateTime? Date { get; set; }
            
            /// <summary>
            /// When null, the request falls back to UserAgentStrings.ZalsabexExternal.
            /// </summary>
            public string UserAgent { get; set; }

            // provide your own container or learned cookies are thrown away when
            // the system gcs this request, stock semantics 
            public CookieContainer CookieJar { get; set; }

            // if this isn't set we determine a reasonable default from HttpMethod
            // if neither is set a timeout results in cancellation (per above)
            public TimeSpan? TimeOut { get; set; }

            /// <summary>
            /// When true, progress and failures are written to the log at debug, warning or error
            /// level.
            /// </summary>
            public bool Trace { get; set; }

            public Params()
            {
                // Params will yammer about its own failures by default, we won't
                // be using the nicer .Net stock debug level controls

                Trace = true;
            }
        }

        /// <summary>
        /// Returns status 998 when the timeout fires and 999 when no HTTP response was received.
        /// HTTP error statuses come back as normal results. Only cancellation through canceltoken
        /// throws OperationCanceledException.
        /// </summary>
        public static async Task<HttpResult>
        QueryAsync(
            HttpMethod method,
            Params p,
            CancellationToken canceltoken = default(CancellationToken)
        ) {
            // POST and PUT get the longer limit: 600 s versus 120 s for GET and DELETE.
            const int post_put_timeout_sec = 600;
            const int timeout_sec_default = 120;
            
            // timeout could be caused by a link failure or an overloaded server
            var default_timeout =
                (method == HttpMethod.Post || method == HttpMethod.Put)
                ? TimeSpan.FromSeconds(post_put_timeout_sec)
                : TimeSpan.FromSeconds(timeout_sec_default);

            // let our users override thinking we know better
            var timeout =
                p.TimeOut.HasValue ?
                p.TimeOut.Value : default_timeout;

            // cancel ourselves if we take too long
            using var timeout_cts = new CancellationTokenSource(timeout);

            // Measures elapsed time for the trace lines, including the timeout and cancel
            // messages.
            var timer = new Stopwatch();
            timer.Start();

            // Declared outside the try block so the catch handlers can log the final URL, query
            // string included.
            string url = null;

            try {

                url = p.Url;

                if(p.UrlQueryString != null) {

                    // Eliminate KVPs that can't be key value params

                    var qparams =
                        from kvp in p.UrlQueryString
                        where kvp.Key != null && kvp.Value != null
                        select kvp;

                    // If we have valid params to place in the QSP add them,
                    // base URL may have ? already.

                    if(qparams.ToList().Count > 0) {
                        // Appends with '&' when the base URL already has a query. For example
                        // "/a?x=1" plus {y:2} gives "/a?x=1&y=2".
                        url += (url.IndexOf("?") >= 0) ? "&" : "?";
                        url +=
                            String.Join("&",
                                from kvp in qparams
                                select String.Format("{0}={1}",
                                    Utils.UrlEncode(kvp.Key),
                                    Utils.UrlEncode(kvp.Value))
                            );
                    }
                }

                HttpWebRequest req;
                try {
                    // Checked before any request object exists, because the abort callbacks below
                    // would have no request to act on yet.
                    canceltoken.ThrowIfCancellationRequested();
                    req = WebRequest.Create(new Uri(url)) as HttpWebRequest;
                } catch(Exception e) {
                    if(p.Trace) {
                        Log.WriteError(
                            "[easyhttp] error parsing url: {0}\n{1}",
                            url, e);
                    }
                    // Rethrown here, but the outer handler catches it and turns it into a 999
                    // result unless it is an OperationCanceledException.
                    throw;
                }

                // timeout and caller cancellation both work by aborting the request
                using(timeout_cts.Token.Register(() => req.Abort(), useSynchronizationContext: false))
                using(canceltoken.Register(() => req.Abort(), useSynchronizationContext: false)) {

                    // For example HttpMethod.Delete becomes "DELETE".
                    req.Method = method.ToString().ToUpper();
                    // Only gzip is requested; deflate responses are not decompressed.
                    req.AutomaticDecompression = DecompressionMethods.GZip;
					req.UserAgent = p.UserAgent ?? UserAgentStrings.ZalsabexExternal;

                    if(p.CookieJar != null) {
                        req.CookieContainer = p.CookieJar;
                    }

                    if(p.Authorization != null) {
                        // Headers.Add throws on restricted headers; any exception ends up as a 999
                        // result.
                        req.Headers.Add("Authorization", p.Authorization);
                    }

                    if(p.Date != null) {
                        req.Date = p.Date.Value;
                    }

                    if(p.AcceptType != null) {
                        req.Accept = p.AcceptType;
                    }

                    if(p.Headers != null) {
                        foreach(var kvp in p.Headers) {
                            if(kvp.Key != null && kvp.Value != null) {
                                // Entries with a null key or value are dropped silently.
                                // Restricted headers such as Content-Type throw here and yield a
                                // 999 result.
                                req.Headers.Add(kvp.Key, kvp.Value);
                            }
                        }
                    }

                    if( p.Content != null ) {
                        if(p.Content.Headers != null) {
                            foreach(var kvp in p.Content.Headers) {
                                if(kvp.Key != null && kvp.Value != null) {
                                    var key_lower_case = kvp.Key.ToLower();
                                    // Content-Type and Content-Length are restricted headers on
                                    // HttpWebRequest and must be set through properties. The match
                                    // is case-insensitive.
                                    if(key_lower_case == "content-type") {
                                        req.ContentType = kvp.Value;
                                    } else if(key_lower_case == "content-length") {
                                        // Throws FormatException on a non-numeric value, which
                                        // gives a 999 result.
                                        req.ContentLength = Convert.ToInt64(kvp.Value);
                                    } else {
                                        req.Headers.Add(kvp.Key, kvp.Value);
                                    }
                                }
                            }
                        }

                        if(p.Trace) {
                            Log.WriteDebug("[easyhttp] {0} to {1}", req.Method, req.RequestUri);
                        }

                        // Last check before the connection opens. After this point, cancellation
                        // only takes effect by aborting the request.
                        canceltoken.ThrowIfCancellationRequested();

                        // .Net 4.0 doesn't let us explicitly set cancellation for the http
                        // request, so we use abort to cancel it at the end of this scope

                        // 4.5 has GetRequestStreamAsync

                        using (var requestStream = await Task<Stream>.Factory.FromAsync(req.BeginGetRequestStream, req.EndGetRequestStream, req)) {
                            // The body is fully written, and the stream disposed, before the
                            // response is requested.
                            await p.Content.CopyToStreamAsync(requestStream);
                        }
                    } else if(method == HttpMethod.Post || method == HttpMethod.Put) {
                        // Fix to support .Net 4.0. In 4.5 you can just set the content length but not do the work to write
                        req.ContentLength = 0;
                    }

                    // After this point a cancel aborts the request, and the resulting WebException
                    // is mapped back to OperationCanceledException.
                    canceltoken.ThrowIfCancellationRequested();

                    HttpResult res;

                    // 4.5 has GetResponseAsync
                    res = new HttpResult((HttpWebResponse)await Task<WebResponse>.Factory.FromAsync(req.BeginGetResponse, req.EndGetResponse, req));

                    timer.Stop();
                    if(p.Trace) {
                        Log.WriteDebug("[easyhttp] {0} to {1} returned after {2} ms, status code: {3}",
                            req.Method,
                            req.RequestUri,
                            timer.ElapsedMilliseconds,
                            res.StatusCode);
                    }
                    return res;
                }
            } catch(OperationCanceledException) {
                // Treat as normal flow and allow the parent to determine a valid response.
                throw;
            } catch(WebException exn) {
                // aborted as expected

                if(canceltoken.IsCancellationRequested) {
                    if(p.Trace) {
                        Log.WriteDebug("[easyhttp] {0}  to {1} canceled after {2} ms",
                            method.ToString().ToUpper(),
                            url,
                            timer.ElapsedMilliseconds);
                    }
                    throw new OperationCanceledException(exn.Message, exn, canceltoken);
                }

                if(timeout_cts.IsCancellationRequested) {
                    if(p.Trace) {
                        Log.WriteDebug("[easyhttp] {0}  to {1} timed out after {2} ms",
                            method.ToString().ToUpper(),
                            url,
                            timer.ElapsedMilliseconds);
                    }

                    // return a status code indicating "lame server", 500 would also be reasonable

                    return new HttpResult("Request canceled using cancellation token", 998);
                }

                // .Net helpfully uses an exception to pass some legit HTTP error codes
                // catch this and treat them as the happy return value that they are
                // also just return failures in the same way rather than throwing again

                if(exn.Response != null) {
                    // Non-2xx statuses arrive here as a WebException that carries a response; they
                    // are returned like successes.
                    var res = new HttpResult((HttpWebResponse)exn.Response);
                    if(p.Trace) {
                        Log.WriteDebug("[easyhttp] {0}  to {1} returned after {2} ms, status code: {3}",
                            method.ToString().ToUpper(),
                            url,
                            timer.ElapsedMilliseconds,
                            res.StatusCode);
                    }
                    return res;
                }

                // if we hit here we want to find the remaining cases without a response
                // and figure out how to categorize them (like it is without a response)

                if(p.Trace) {
                    // For example DNS failure, refused connection or reset.
                    Log.WriteWarning("[easyhttp] web exception without response: " + exn.Message);
                }

                // return a status code indicating the server didn't respond, no route to host, etc
                // caller will figure out the details itself, no need for context here, 999 can be captured
                // and translated back into the original exception in the caller if that is needed

                return new HttpResult(exn.ToString(), 999);

            } catch(Exception exn) {
                // Catches everything else, including the url parse failure rethrown above, and
                // reports it as status 999.
                if(p.Trace) {
                    Log.WriteException(
                        String.Format("[easyhttp] {0} {1} exception: ", method, url),
                        exn);
                }
                return new HttpResult(exn.ToString(), 999);
            }
        }

        // Methodical decomposition of object to parameters so we don't need
        // a constructor with 42 overrides. Some ideas here could be pulled into
        // task code above to simplify.

        public class MultiPartContent : Content, IEnumerable<Content> {
            
            /// <summary>
            /// A fresh GUID without dashes, so it is very unlikely to occur inside any part's data.
            /// </summary>
            string _boundary;
            List<Content> _contents = new List<Content>();

            public MultiPartContent(string contenttype = null) : base(null) {
                _boundary = Guid.NewGuid().ToString("N");
                // The value carries the boundary in quotes, and no CRLF: whoever writes the header
                // ends its line.
                Headers["Content-Type"] = String.Format(
                    "{0}; boundary=\"{1}\"",
                    contenttype ?? "multipart/mixed", _boundary);
            }

            public void Add(Content content) {
                _contents.Add(content);
            }

            public void Remove(Content content) {
                _contents.Remove(content);
            }

            public void RemoveAt(int idx) {
                _contents.RemoveAt(idx);
            }

            public Content this[int idx] {
                get { return _contents[idx]; }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return GetEnumerator();
            }

            public IEnumerator<Content> GetEnumerator() {
                return _contents.GetEnumerator();
            }

            public override async Task CopyToStreamAsync(Stream dest) {

                // Any char data intended to be sent between boundaries must be written
                // into the payload header and associated with a boundary.

                var sb = new StringBuilder();

                foreach(var content in _contents) {

                    // The leading CRLF ends the previous part's data. Before the first part it
                    // produces an empty preamble line.
                    sb.AppendFormat("\r\n--{0}\r\n", _boundary);

                    foreach(var kvp in content.Headers) {
                        // Part headers are written unescaped; keys and values must not contain CR
                        // or LF.
                        sb.AppendFormat("{0}: {1}\r\n", kvp.Key, kvp.Value);
                    }

                    // Headers are separtated from data by a blank line

                    sb.AppendFormat("\r\n");

                    // We don't need to use this buffer to add content, so add and reuse instead of
                    // wrapping into a combined string.

                    // Stack these in an internal buffer if this is often bigger than one packet,
                    // unlikely given common uses of this encoding.

                    var str = sb.ToString();
                    // Headers are encoded as UTF-8 and flushed before the part body, so body bytes
                    // are never buffered.
                    var buf = Encoding.UTF8.GetBytes(str);
                    await dest.WriteAsync(buf, 0, buf.Length);

                    // But writing the content is direct

                    await content.CopyToStreamAsync(dest);

                    sb.Clear();
                }

                // Draw the last line after the last boundary.
                // Necessary, not optional AFAICT.

                sb.AppendFormat("\r\n--{0}--\r\n", _boundary);
                var last_line = sb.ToString();
                // The closing delimiter "--boundary--" marks the end of the multipart body.
                var last_buf = Encoding.UTF8.GetBytes(last_line);
                await dest.WriteAsync(last_buf, 0, last_buf.Length);

                sb.Clear();
            }
        }

        public class MultiPartFormContent : MultiPartContent {
            
            public MultiPartFormContent(string contenttype = "multipart/form-data") :
                base(contenttype) { }

            /// <summary>
            /// The name is not quoted or escaped, so a name containing ';' or spaces corrupts the
            /// header. The filename is quoted but not escaped.
            /// </summary>
            public void Add(Content content, string name, string filename = null) {
                if(filename == null) {
                    content.Headers["Content-Disposition"] = String.Format("form-data; name={0}", name);
                } else {
                    content.Headers["Content-Disposition"] = String.Format("form-data; name={0}; filename=\"{1}\"", name, filename);
                }
                Add(content);
            }
        }


        /// <summary>
        /// Base for request bodies. Its Headers become request headers in QueryAsync, or part
        /// headers inside multipart content.
        /// </summary>
        public abstract class Content {

            public Dictionary<string, string> Headers { get; set; }
            private long? _contentlength;

            public abstract Task CopyToStreamAsync(Stream dest);

            protected Content(string contenttype = null) {
                Headers = new Dictionary<string, string>();
                if(contenttype != null) {
                    Headers["Content-Type"] = contenttype;
                }
            }

            /// <summary>
            /// Kept in sync with the Content-Length header; setting null removes it.
            /// </summary>
            public long? ContentLength {
                get { return _contentlength; }
                protected set {
                    _contentlength = value;
                    if(_contentlength != null) {
                        Headers["Content-Length"] = _contentlength.Value.ToString();
                    } else {
                        Headers.Remove("Content-Length");
                    }
                }
            }
        }

        private class StreamContent : Content {

            Stream _stream;

            protected StreamContent() : base(null) { }

            public StreamContent(Stream stream, string contenttype = null) : base(contenttype) {
                _stream = stream;
                // Length is known only for seekable streams, and only from the current position.
                // Non-seekable streams are sent without a declared length.
                if(stream.CanSeek) {
                    ContentLength = stream.Length - stream.Position;
                }
            }

            public override async Task CopyToStreamAsync(Stream dest) {
                // Copies from the current position to the end of the source. The stream is not
                // disposed and not rewound, so sending it twice sends nothing the second time.
                await _stream.CopyToAsync(dest);
            }
        }

        private class BytesContent : Content {

            byte[] _data;
            int _offset;
            int _length;

            protected BytesContent() : base(null) { }

            public BytesContent(byte[] data, int offset, int length, string contenttype = null) : base(contenttype) {
                _data = data;
                _offset = offset;
                _length = length;
                ContentLength = _length;
            }

            public override async Task CopyToStreamAsync(Stream dest) {
                await dest.WriteAsync(_data, _offset, _length);
            }
        }

        /// <summary>
        /// A count of -1 means the rest of the buffer from offset.
        /// </summary>
        public static Content ContentFromBytes(byte[] buf, int offset = 0, int count = -1, string contenttype = null) {
            if(count == -1) {
                count = buf.Length - offset;
            }
            return new BytesContent(buf, offset, count, contenttype);
        }

        public static Content ContentFromString(string str, string contenttype = null) {
            return ContentFromBytes(Encoding.UTF8.GetBytes(str), 0, -1, contenttype);
        }

        public static Content ContentFromStream(Stream s, string contenttype = null) {
            return new StreamContent(s, contenttype);
        }

        public static Content ContentFromPostForm(IEnumerable<KeyValuePair<string, string>> vals) {
            var sb = new StringBuilder();
            foreach(var kvp in vals) {
                if(sb.Length > 0) {
                    sb.Append('&');
                }
                // Uses Uri.EscapeDataString, so spaces become %20, not '+'. A null key or value
                // throws.
                sb.AppendFormat("{0}={1}", Uri.EscapeDataString(kvp.Key), Uri.EscapeDataString(kvp.Value));
            }
            return ContentFromString(sb.ToString(), "application/x-www-form-urlencoded");
        }

        public static Content ContentFromPostForm(params string[] p) {

            // Arguments alternate key, value. Pairs with either side null are dropped.
            if(p.Length % 2 != 0) {
                throw new Exception("passed odd number of args");
            }

            var lst = new List<KeyValuePair<string, string>>();
            for(int i = 0; i < p.Length; i += 2) {
                if(p[i]!= null && p[i+1] != null) {
                    lst.Add(new KeyValuePair<string, string>(p[i], p[i+1]));
                }
            }

            return ContentFromPostForm(lst);
        }

        public static Content ContentFromJSON(JDictionary j) {
            return ContentFromString(j.ToOneLine(), "application/json");
        }

        public static Task<HttpResult>
        GetAsync(Params p, CancellationToken token = default(CancellationToken))
        {
            return QueryAsync(HttpMethod.Get, p, token);
        }

        public static Task<HttpResult>
        PostAsync(Params p, CancellationToken token = default(CancellationToken))
        {
            return QueryAsync(HttpMethod.Post, p, token);
        }
    }
}
