/*
 * Wraps either an HTTP response or a UTF-8 string paired with a status code, so callers can read
 * both kinds of result the same way. Callers read the body as a byte buffer, as text, or as a
 * decoded JSON dictionary or list. Read failures are rethrown as IOException, and decoding or
 * casting failures as FormatException. The text and JSON readers share GetStringAsync, and Dispose
 * releases whatever response and stream the result still holds.
 */
using Base;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Eldelin
{
    public class HttpResult : IDisposable
    {
        HttpWebResponse _resp;
        Stream _stream;

        public int StatusCode { get; private set; }

        /// <summary>
        /// For a result built from a string, _resp is null, so these three properties throw instead
        /// of returning a value.
        /// </summary>
        public Uri    ResponseUri   { get { return _resp.ResponseUri; } }
        public WebHeaderCollection Headers { get { return _resp.Headers; } }
        public long   ContentLength { get { return _resp.ContentLength; } }

        public HttpResult(HttpWebResponse resp)
        {
            StatusCode = (int)resp.StatusCode;
            _resp = resp;
            _stream = resp.GetResponseStream();
        }

        public HttpResult(string content, int statuscode )
        {
            StatusCode = statuscode;
            _resp = null;
            _stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
        }

        public Stream GetStream()
        {
            // A response-backed result asks the response for its stream on each call, while a
            // string-backed one hands out the single MemoryStream built in the constructor.
            if( _resp != null )
                return _resp.GetResponseStream();
            else
                return _stream;
        }

        public async Task<ByteBuffer> GetByteBufferAsync(CancellationToken ct = default(CancellationToken)) 
        {
            try {
                // ByteBuffer.FromStream is synchronous, so Task.Run moves the blocking read off
                // the caller's thread.
                return await Task.Run( () => ByteBuffer.FromStream(GetStream()) );
            } catch( Exception e ) {
                throw new IOException("Failed while reading web response stream", e);
            }
        }

        public async Task<string> GetStringAsync() 
        {
            try {
                // Disposing the reader also disposes the stream it wraps, so a string-backed
                // result can be read as text only once.
                using( var sr = new StreamReader(GetStream()) )
                    return await sr.ReadToEndAsync();
            } catch( Exception e ) {
                throw new IOException("Failed while reading web response stream", e);
            }
        }

        public async Task<JDictionary> GetJDictionaryAsync()
        {
            var s = await GetStringAsync();
            try {
                // An exception from decoding, or from the cast when the top-level JSON value is
                // not an object, is wrapped as FormatException.
                return (JDictionary)JSON.JsonDecode(s);
            } catch( Exception e ) {
                throw new FormatException("Failed while parsing JDictionary from web response stream", e);
            }
        }

        public async Task<JList> GetJListAsync()
        {
            var s = await GetStringAsync();
            try {
                return (JList)JSON.JsonDecode(s);
            } catch( Exception e ) {
                throw new FormatException("Failed while parsing JList from web response stream", e);
            }
        }

        public void Dispose()
        {
            // Interlocked.Exchange takes each reference and leaves null behind, so a repeated or
            // concurrent Dispose finds nothing left to release.
            var r = Interlocked.Exchange(ref _resp, null);
            var s = Interlocked.Exchange(ref _stream, null);
            // Errors from disposing are swallowed, so Dispose itself never throws.
            if( r != null ) try { r.Dispose(); } catch {}
            if( s != null ) try { s.Dispose(); } catch {}
        }
    }
}
