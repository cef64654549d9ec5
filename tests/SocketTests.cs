/*
 * Covers Socket's connection and raw paths. This includes SocketTest reachability and
 * authentication, SendApi, SendEvent and SendCommand, and the NOTIFY, message and presence events
 * the helpers emit. It also reads the PHONE_FEATURE XML straight off a raw TCP connection and
 * routes the client's log through SetLogProvider. Emitted events are checked on a watcher from
 * StandIn.Watch, by their position in the order they arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using NEventSocket.FreeSwitch;
using Xunit;

namespace NEventSocketTools.Tests
{
    public class SocketTests
    {
        [Fact]
        public async Task SocketTestSucceedsOnlyWhereTheSwitchListens()
        {
            await StandIn.Socket().SocketTest();
            // Another host on the same port fails to connect.
            await Assert.ThrowsAnyAsync<Exception>(() => new Socket(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 8021)).SocketTest());
            // The same host on a port where nothing listens also fails.
            await Assert.ThrowsAnyAsync<Exception>(() => new Socket(new IPEndPoint(IPAddress.Loopback, 8022)).SocketTest());
            // A wrong password fails with UnauthorizedAccessException in particular, not just any
            // exception.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new Socket("127.0.0.1") { Password = "secret" }.SocketTest());
        }

        [Fact]
        public async Task ApiCommandsAndEventsPassThrough()
        {
            var (watcher, events) = await StandIn.Watch();
            using (watcher)
            {
                var socket = StandIn.Socket();
                var missing = await socket.SendApi("no_such_command");
                Assert.False(missing.Success);
                // A failed api call is not thrown; its error text is exposed as ErrorMessage.
                Assert.Equal("no_such_command Command not found", missing.ErrorMessage);
                Assert.True((await socket.SendApi("vm_list 1001@example.com")).Success);
                Assert.True((await socket.SendEvent(EventName.Notify, new Dictionary<string, string> { ["user"] = "1000" })).Success);
                // A raw command can carry header lines after a line feed; here the event name and
                // a login header reach the watcher.
                Assert.True((await socket.SendCommand("sendevent PRESENCE_IN\nlogin: 1001@example.com")).Success);
                await StandIn.Until(() => events.Named(EventName.PresenceIn).Count == 1);
                Assert.Equal("1000", Assert.Single(events.Named(EventName.Notify)).GetHeader("user"));
                Assert.Equal("1001@example.com", events.Named(EventName.PresenceIn)[0].GetHeader("login"));
            }
        }

        [Fact]
        public async Task EventsReachSubscribersWithTheirHeadersAndBody()
        {
            var (watcher, events) = await StandIn.Watch();
            using (watcher)
            {
                var socket = StandIn.Socket();
                // Open before and Close after make these calls share one connection. The Diversion
                // call below uses a new Socket without Open.
                await socket.Open();
                await socket.Notify();
                await socket.PhoneCheckSync("1000", "call-1");
                await socket.SendMessage("1000", "example.com", "Lunch på taket");
                Assert.True((await socket.SendMessage("NOTIFY", new Dictionary<string, string> { ["event-string"] = "custom" }, "abc")).Success);
                StandIn.Socket().Diversion("call-2");
                socket.Presence("confirmed", "uuid-1");
                // The calls above are expected to give five NOTIFY events and one PRESENCE_IN.
                // Presence is not awaited, which is why this wait is needed.
                await StandIn.Until(() => events.Named(EventName.Notify).Count == 5 && events.Named(EventName.PresenceIn).Count == 1);
                socket.Close();
                var notify = events.Named(EventName.Notify);
                Assert.Equal("internal", notify[0].GetHeader("profile"));
                Assert.Equal(("uaCSTA", "application/csta+xml", "1000"), (notify[1].GetHeader("event-string"), notify[1].GetHeader("content-type"), notify[1].GetHeader("user")));
                Assert.Equal(("check-sync;reboot=false", "call-1"), (notify[2].GetHeader("event-string"), notify[2].GetHeader("call-id")));
                // Content-Length 3 is the byte length of the body "abc".
                Assert.Equal(("custom", "3"), (notify[3].GetHeader("event-string"), notify[3].GetHeader("Content-Length")));
                Assert.Equal(("yealink-xml", "call-2"), (notify[4].GetHeader("Event"), notify[4].GetHeader("call-id")));
                var message = Assert.Single(events.Named(EventName.SendMessage));
                // The text has 14 characters, but "å" takes two bytes in UTF-8, so Content-Length
                // is 15.
                Assert.Equal(("1000", "example.com", "15"), (message.GetHeader("user"), message.GetHeader("host"), message.GetHeader("Content-Length")));
                var presence = events.Named(EventName.PresenceIn)[0];
                Assert.Equal(("confirmed", "uuid-1"), (presence.GetHeader("answer-state"), presence.GetHeader("unique-id")));
            }
        }

        [Fact]
        public async Task PhoneFeatureSendsWellFormedXmlForTheGivenUser()
        {
            // A raw TCP client sees the exact text on the wire, which the event objects would not
            // show as XML.
            using var raw = new TcpClient("127.0.0.1", 8021);
            var stream = raw.GetStream();
            var text = "";
            var buffer = new byte[4096];
            // Appends read chunks to text until the marker appears, so a marker split across two
            // reads is still found.
            async Task ReadUntil(string end)
            {
                while (!text.Contains(end))
                    text += Encoding.UTF8.GetString(buffer, 0, await stream.ReadAsync(buffer));
            }
            await stream.WriteAsync(Encoding.UTF8.GetBytes("auth ClueCon\n\nevent plain ALL\n\n"));
            await ReadUntil("event listener enabled");
            var socket = StandIn.Socket();
            await socket.Open();
            await socket.PHONE_FEATURE("1000", "call-1");
            socket.Close();
            await ReadUntil("</SetDoNotDisturb>");
            var end = text.IndexOf("</SetDoNotDisturb>") + "</SetDoNotDisturb>".Length;
            // The XML body starts after the last blank line before the closing tag, which ends the
            // event's headers.
            var start = text.LastIndexOf("\n\n", end) + 2;
            // XDocument.Parse throws unless the body is well-formed XML.
            var xml = XDocument.Parse(text[start..end]);
            // The first child element of the root carries the user passed in.
            Assert.Equal("1000", xml.Root.Elements().First().Value);
        }

        [Fact]
        public async Task SetLogProviderSendsTheLogToTheGivenLogger()
        {
            var memory = new NLog.Targets.MemoryTarget();
            var config = new NLog.Config.LoggingConfiguration();
            // The rule covers every level, so the test does not depend on the level the client
            // logs at.
            config.AddRuleForAllLevels(memory);
            // The log provider is static, so it stays in effect for tests that run later.
            Socket.SetLogProvider(new NLog.LogFactory { Configuration = config }.GetLogger("given"));
            await StandIn.Socket().Notify();
            Assert.Contains(memory.Logs, line => line.Contains("Notify()"));
        }
    }
}
