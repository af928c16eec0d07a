/*
 * Tests RemoteSupport, which connects to the Stub server over a WebSocket or a mootcp URL and
 * answers requests through handlers registered with RemoteSupportCommands. Each test's constructor
 * clears the printed lines and registers four handlers, and Answers sends one request through the
 * stub server, then waits for each expected reply line in turn. A last test checks the system-info
 * report.
 */
using System;
using System.Threading;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class RemoteSupportTests
    {
        public RemoteSupportTests()
        {
            Stub.Clear();
            var commands = RemoteSupportCommands.Instance;
            // Complete sends the final reply with a name and an optional JDictionary, and Continue
            // sends an intermediate one; a handler that throws is answered with UnexpectedError
            // holding the message and a stack trace.
            commands.Register("ping", (cx, msg) => cx.Complete("pong", new JDictionary { { "ok", true } }));
            commands.Register("steps", (cx, msg) =>
            {
                cx.Continue("step", new JDictionary { { "n", 1 } });
                cx.Complete("done");
            });
            commands.Register("fail", (cx, msg) => { throw new InvalidOperationException("boom"); });
            commands.Register("echo", (cx, msg) => cx.Complete("echoed", msg.GetJDictionaryContent()));
        }

        /// <summary>
        /// The answer text doubles as the assertion message, so a failure names the reply that
        /// never arrived.
        /// </summary>
        static void Answers(string request, params string[] answers)
        {
            Stub.Server.SendRequest(request);
            foreach (var answer in answers)
                Assert.True(Stub.WaitFor(() => Stub.Printed("moo: " + answer)), answer);
        }

        [Fact]
        public void OverWebSocketEachRequestGetsItsAnswer()
        {
            new RemoteSupport("ws://127.0.0.1:" + Stub.Port + "/support");
            Assert.True(Stub.WaitFor(() => Stub.Printed("moo: ws client connected")));
            Answers("ping", "COMPLETE pong {\"ok\":true}");
            Answers("steps", "CONTINUE step {\"n\":1}", "COMPLETE done ");
            // An unregistered command gets InvalidRequest with an empty body, hence the trailing
            // space.
            Answers("nosuch", "COMPLETE InvalidRequest ");
            Answers("fail", "COMPLETE UnexpectedError {\"message\":\"boom\",\"stacktrace\":");
            Answers("echo {\"a\":[1,\"x\"]}", "COMPLETE echoed {\"a\":[1,\"x\"]}");
            // exit ends the session, which the stub reports as the client going away.
            Answers("exit", "client went away");
        }

        [Fact]
        public void OverMooTcpTheNamespaceAndIdComeFirst()
        {
            var id = Guid.NewGuid();
            // The mootcp path carries the namespace and a GUID id, both of which the stub prints
            // on connect.
            new RemoteSupport("mootcp://127.0.0.1:" + Stub.MooPort + "/support/" + id);
            Assert.True(Stub.WaitFor(() => Stub.Printed("moo: mootcp client connected, namespace support, id " + id)));
            Answers("ping", "COMPLETE pong {\"ok\":true}");
            Answers("exit", "client went away");

            Stub.Clear();
            // With a last path segment that isn't a GUID, no connection is reported within a
            // second.
            new RemoteSupport("mootcp://127.0.0.1:" + Stub.MooPort + "/support/no-guid");
            Thread.Sleep(1000);
            Assert.False(Stub.Printed("connected"));
        }

        [Fact]
        public void GetSystemInfoHasAnEntryForEachCommand()
        {
            var info = RemoteSupport.GetSystemInfo();
            // One entry per system command, 17 in all; each has an exitcode or an error, and the
            // first is uptime, whose output contains load average.
            Assert.Equal(17, info.Count);
            Assert.All(info, e => Assert.True(((JDictionary)e).ContainsKey("exitcode") || ((JDictionary)e).ContainsKey("error")));
            var uptime = (JDictionary)info[0];
            Assert.Equal("uptime", uptime["command"]);
            Assert.Equal(0, uptime["exitcode"]);
            Assert.Contains("load average", (string)uptime["stdout"]);
        }
    }
}
