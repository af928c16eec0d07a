/*
 * Integration tests for EasyHttp against EchoListener, an HttpListener on a free loopback port
 * whose answers show each test exactly what was sent, plus ZalsabexKart and RemoteSupportUploader
 * against the shared Stub server. xUnit builds one EchoListener for the class through
 * IClassFixture and disposes it after the last test. The tests check how query strings, headers
 * and bodies are serialized, which failures come back as results with special status codes, how
 * results decode as bytes or JSON, and how the kart reposts records left on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    /// <summary>
    /// A small listener that sends back what it got: the request line, the headers and the body;
    /// /body sends back the body alone, /missing answers 404 and /slow answers after two seconds.
    /// </summary>
    public class EchoListener : IDisposable
    {
        /// <summary>
        /// Started in the constructor and stopped in Dispose; the accept loop runs only while it is
        /// listening.
        /// </summary>
        HttpListener _listener = new HttpListener();
        public string Url;

        public EchoListener()
        {
            // Url ends with a slash because HttpListener prefixes must.
            Url = "http://127.0.0.1:" + Stub.FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The accept loop runs in the background and hands each context to its own task, so a
            // /slow request does not hold up the others.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var cx = await _listener.GetContextAsync();
                    _ = Task.Run(() => _Answer(cx));
                }
            });
        }

        static void _Answer(HttpListenerContext cx)
        {
            // The body is read before anything is written. The echoed text is the method and path
            // with query, each header as "name: value" on its own line, one blank line, then the
            // body: a GET of /echo?x=1 starts "GET /echo?x=1\n".
            var body = new StreamReader(cx.Request.InputStream).ReadToEnd();
            var path = cx.Request.Url.AbsolutePath;
            var text = cx.Request.HttpMethod + " " + cx.Request.Url.PathAndQuery + "\n" +
                string.Concat(cx.Request.Headers.AllKeys.Select(k => k + ": " + cx.Request.Headers[k] + "\n")) + "\n" + body;
            // /slow waits two seconds before answering, longer than the 200 ms timeout the error
            // test uses.
            if (path == "/slow")
                Thread.Sleep(2000);
            if (path == "/missing")
                cx.Response.StatusCode = 404;
            // /body returns the raw body so the JSON readers can be tested, and /missing returns
            // "nope" with its 404.
            var bytes = Encoding.UTF8.GetBytes(path == "/body" ? body : path == "/missing" ? "nope" : text);
            cx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing the response sends it, with the default status 200 unless one was set.
            cx.Response.Close();
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    public class HttpTests : IClassFixture<EchoListener>
    {
        EchoListener _echo;

        public HttpTests(EchoListener echo)
        {
            _echo = echo;
        }

        /// <summary>
        /// Posts content to /echo, requires status 200 and returns the echoed request text.
        /// </summary>
        async Task<string> Post(EasyHttp.Content content)
        {
            using (var r = await EasyHttp.PostAsync(new EasyHttp.Params { Url = _echo.Url + "echo", Content = content }))
            {
                Assert.Equal(200, r.StatusCode);
                return await r.GetStringAsync();
            }
        }

        [Fact]
        public async Task QueryStringAndHeadersArrive()
        {
            // The URL's own query x=1 is kept and the dictionary entries follow it; the space in
            // "1 2" becomes %20, and b, whose value is null, is left out.
            using (var r = await EasyHttp.GetAsync(new EasyHttp.Params
            {
                Url = _echo.Url + "echo?x=1",
                UrlQueryString = new Dictionary<string, string> { { "a", "1 2" }, { "b", null } },
                UserAgent = "UA/1",
                Authorization = "Token t",
                AcceptType = "application/xml",
                Headers = new Dictionary<string, string> { { "X-Extra", "e" } },
            }))
            {
                var text = await r.GetStringAsync();
                Assert.StartsWith("GET /echo?x=1&a=1%202\n", text);
                foreach (var header in new[] { "User-Agent: UA/1", "Authorization: Token t", "Accept: application/xml", "X-Extra: e" })
                    Assert.Contains(header + "\n", text);
            }
            // QueryAsync takes the method explicitly; with no query in the URL, the dictionary's
            // entries start the query after a ?.
            using (var r = await EasyHttp.QueryAsync(EasyHttp.HttpMethod.Delete, new EasyHttp.Params { Url = _echo.Url + "echo", UrlQueryString = new Dictionary<string, string> { { "a", "1" } } }))
                Assert.StartsWith("DELETE /echo?a=1\n", await r.GetStringAsync());
        }

        [Fact]
        public async Task BodiesArriveAsWrittenWithTheirContentType()
        {
            // The echoed text ends with a blank line and then the body, so EndsWith checks the
            // body byte for byte, including the UTF-8 é.
            var text = await Post(EasyHttp.ContentFromString("héllo", "text/plain"));
            Assert.Contains("Content-Type: text/plain\n", text);
            Assert.EndsWith("\n\nhéllo", text);
            // ContentFromBytes is given no content type, so only the body is checked.
            Assert.EndsWith("\n\nbytes", await Post(EasyHttp.ContentFromBytes(Encoding.UTF8.GetBytes("bytes"))));
            text = await Post(EasyHttp.ContentFromStream(new MemoryStream(Encoding.UTF8.GetBytes("stream")), "application/x-test"));
            Assert.Contains("Content-Type: application/x-test\n", text);
            Assert.EndsWith("\n\nstream", text);
            // ContentFromPostForm takes alternating names and values; the pair whose value is null
            // is left out and the space becomes %20.
            text = await Post(EasyHttp.ContentFromPostForm("k", "v w", "n", null));
            Assert.Contains("Content-Type: application/x-www-form-urlencoded\n", text);
            Assert.EndsWith("\n\nk=v%20w", text);
            // The JDictionary is serialized with no spaces.
            text = await Post(EasyHttp.ContentFromJSON(new JDictionary { { "a", 1 } }));
            Assert.Contains("Content-Type: application/json\n", text);
            Assert.EndsWith("\n\n{\"a\":1}", text);

            // Each form part carries its own headers separated by CRLF, and a part given a file
            // name also gets filename in quotes; the field part's Content-Length of 1 counts the
            // single byte of v.
            var form = new EasyHttp.MultiPartFormContent();
            form.Add(EasyHttp.ContentFromString("v"), "field");
            form.Add(EasyHttp.ContentFromString("data", "text/plain"), "file", "f.txt");
            text = await Post(form);
            Assert.Contains("Content-Type: multipart/form-data; boundary=", text);
            Assert.Contains("Content-Length: 1\r\nContent-Disposition: form-data; name=field\r\n\r\nv\r\n", text);
            Assert.Contains("Content-Disposition: form-data; name=file; filename=\"f.txt\"\r\n\r\ndata\r\n--", text);

            // A nested multipart part keeps its headers together, ended by one blank line.
            var nested = new EasyHttp.MultiPartContent();
            nested.Add(EasyHttp.ContentFromString("x"));
            form = new EasyHttp.MultiPartFormContent();
            form.Add(nested, "nested");
            // The boundary of the nested multipart/mixed part is quoted and made of word
            // characters.
            Assert.Matches("Content-Type: multipart/mixed; boundary=\"\\w+\"\r\nContent-Disposition: form-data; name=nested\r\n\r\n", await Post(form));
        }

        [Fact]
        public async Task ErrorPathsComeBackAsResultsButCancellationThrows()
        {
            // A 404 comes back as a result, with the body still readable.
            using (var r = await EasyHttp.GetAsync(new EasyHttp.Params { Url = _echo.Url + "missing" }))
            {
                Assert.Equal(404, r.StatusCode);
                Assert.Equal("nope", await r.GetStringAsync());
            }
            // A port with nothing listening yields status 999 instead of an exception.
            using (var r = await EasyHttp.GetAsync(new EasyHttp.Params { Url = "http://127.0.0.1:" + Stub.FreePort() + "/" }))
                Assert.Equal(999, r.StatusCode);
            // A request that outlasts TimeOut yields 998: the 200 ms limit runs out before /slow
            // answers after 2000 ms.
            using (var r = await EasyHttp.GetAsync(new EasyHttp.Params { Url = _echo.Url + "slow", TimeOut = TimeSpan.FromMilliseconds(200) }))
                Assert.Equal(998, r.StatusCode);
            // A token that is already cancelled makes GetAsync throw an OperationCanceledException
            // or a subclass, unlike the failures above.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => EasyHttp.GetAsync(new EasyHttp.Params { Url = _echo.Url + "echo" }, new CancellationToken(true)));
        }

        [Fact]
        public async Task HttpResultReadsBytesAndJSON()
        {
            // /body echoes only the request body, so each post below gets back exactly the string
            // it sent; the same Params is reused with only Content replaced.
            var p = new EasyHttp.Params { Url = _echo.Url + "body" };
            p.Content = EasyHttp.ContentFromString("{\"a\":[1,\"x\"]}");
            using (var r = await EasyHttp.PostAsync(p))
                Assert.Equal("x", ((JList)(await r.GetJDictionaryAsync())["a"])[1]);
            p.Content = EasyHttp.ContentFromString("[true,null]");
            using (var r = await EasyHttp.PostAsync(p))
                Assert.Equal(new object[] { true, null }, await r.GetJListAsync());
            p.Content = EasyHttp.ContentFromString("raw");
            using (var r = await EasyHttp.PostAsync(p))
                Assert.Equal(Encoding.UTF8.GetBytes("raw"), (await r.GetByteBufferAsync()).ToArray());
            // Text that isn't JSON makes GetJDictionaryAsync throw FormatException.
            p.Content = EasyHttp.ContentFromString("no json");
            using (var r = await EasyHttp.PostAsync(p))
                await Assert.ThrowsAsync<FormatException>(() => r.GetJDictionaryAsync());
        }

        [Fact]
        public void KartPostsWhatAnEarlierRunLeftThenLogsEachRecord()
        {
            // XDG_DATA_HOME points at a test folder, so kart2.db is looked for under
            // Database/Orbit there; it is prefilled with two records as if an earlier run had left
            // them.
            var home = Path.Combine(Stub.Folder, "xdg");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            var db = Path.Combine(home, "Database", "Orbit", "kart2.db");
            Directory.CreateDirectory(Path.GetDirectoryName(db));
            File.WriteAllText(db, "{\"what\":\"event\"},\n{\"what\":\"user\"},\n");
            Debug.Token = "t";
            // Printed lines are cleared just before ZalsabexKart.Instance, so the "kart: 2
            // records" line waited for below comes from this run.
            Stub.Clear();

            var kart = ZalsabexKart.Instance;
            // The wait ends once the stub has printed the upload of both records and no kart2.db2
            // remains; the stub saves what it received as kart.log, which must match the old file
            // byte for byte.
            Assert.True(Stub.WaitFor(() => Stub.Printed("kart: 2 records") && !File.Exists(db + "2")));
            Assert.Equal("{\"what\":\"event\"},\n{\"what\":\"user\"},\n", File.ReadAllText(Path.Combine(Stub.Data, "kart.log")));

            // Each of the three calls writes one record to kart2.db; they are sorted by what
            // before comparing, so their order in the file doesn't matter, and each must carry
            // userid u1.
            kart.LogEvent("u1", new JDictionary { { "k", "v" } });
            kart.UpdateUserState("u1", new JDictionary());
            kart.UpdateBrokerState("u1", "b1", new JDictionary());
            Assert.True(Stub.WaitFor(() => File.Exists(db) && File.ReadAllLines(db).Length == 3));
            // Each line ends with a comma, which is trimmed before JSON decoding.
            var records = File.ReadAllLines(db).Select(l => (JDictionary)JSON.JsonDecode(l.TrimEnd(','))).ToList();
            Assert.Equal(new[] { "broker", "event", "user" }, records.Select(j => (string)j["what"]).OrderBy(w => w));
            Assert.All(records, j => Assert.Equal("u1", j["userid"]));
        }

        [Fact]
        public async Task RemoteSupportUploaderStoresTheFile()
        {
            Stub.Clear();
            // The uploader sends to the stub's /upload endpoint, which saves the file under the
            // given name in Stub.Data; Start is awaited before Finish hands over the stream, and
            // "size 11" is the byte length of "trace lines".
            var uploader = new RemoteSupportUploader("trace.log", Stub.Url("/upload"));
            await uploader.Start();
            await uploader.Finish(new MemoryStream(Encoding.UTF8.GetBytes("trace lines")));
            Assert.Equal("trace lines", File.ReadAllText(Path.Combine(Stub.Data, "trace.log")));
            Assert.True(Stub.Printed("upload: starting, size 11"));
        }
    }
}
