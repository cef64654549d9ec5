/*
 * Places calls with Socket's CallAndPlayFile, CallAndRecordFile, CallAndSay and CallAndSpeak. From
 * the events a watcher connection receives, each test checks which applications ran, with what
 * result, and how the calls ended. Each test opens its watcher with StandIn.Watch before calling,
 * so no event of the call is lost. It then waits with StandIn.Until, because events reach the
 * watcher separately from the awaited call. Each completed call is expected to give two hangup
 * events, so one call waits for 2 and two calls wait for 4.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NEventSocket.FreeSwitch;
using Xunit;

namespace NEventSocketTools.Tests
{
    public class CallTests
    {
        private const string Prompt = "voicemail/vm-saved.wav";

        /// <summary>
        /// Gives one execute-complete event as "application data: response", for example "playback
        /// voicemail/vm-saved.wav: FILE PLAYED".
        /// </summary>
        private static string Ran(ChannelEvent e)
        {
            return e.GetHeader("Application") + " " + e.GetHeader("Application-Data") + ": " + e.GetHeader("Application-Response");
        }

        [Fact]
        public async Task PlainCallPlaysMaxLoopTimesThenHangsUp()
        {
            var (watcher, events) = await StandIn.Watch();
            using (watcher)
            {
                await StandIn.Socket().CallAndPlayFile("loopback/1000", "example.com", Prompt, MaxLoop: 3, DelayBeforePlay: 10);
                await StandIn.Until(() => events.Named(EventName.ChannelHangup).Count == 2);
                // MaxLoop: 3 must give exactly three completed playbacks of the prompt, each with
                // the result FILE PLAYED.
                Assert.Equal(Enumerable.Repeat("playback voicemail/vm-saved.wav: FILE PLAYED", 3), events.Named(EventName.ChannelExecuteComplete).Select(Ran));
                // Only the first of the two hangups is checked for its cause.
                Assert.Equal("NORMAL_CLEARING", events.Named(EventName.ChannelHangup)[0].GetHeader("Hangup-Cause"));
            }
        }

        [Fact]
        public async Task QueueCallPlaysOnceAnAvailableAgentAnswers()
        {
            var (watcher, events) = await StandIn.Watch();
            using (watcher)
            {
                await StandIn.Socket().CallAndPlayFile("loopback/cc_support/example.com", "example.com", Prompt, MaxLoop: 2, DelayBeforePlay: 10, QueueTimeoutSec: 10);
                await StandIn.Until(() => events.Named(EventName.ChannelHangup).Count == 2);
                // The first event carrying the member session variable marks the agent's answer.
                // FindIndex gives -1 when no such event exists, and InRange starting at 1 rejects
                // that.
                var answered = events.FindIndex(e => e.GetHeader("variable_cc_member_session_uuid") != null);
                // The upper bound is the index of the first completed playback, so the agent must
                // answer before anything is played.
                Assert.InRange(answered, 1, events.FindIndex(e => e.EventName == EventName.ChannelExecuteComplete));
                Assert.Equal(2, events.Named(EventName.ChannelExecuteComplete).Count);
                // The far end hangs up while the first play waits: nothing more is played, and nothing crashes.
                var call = StandIn.Socket().CallAndPlayFile("loopback/cc_support/example.com", "example.com", Prompt, DelayBeforePlay: 1000, QueueTimeoutSec: 10);
                // The first call gave two answers, so index 2 is the first answer of this second
                // call.
                await StandIn.Until(() => events.Named(EventName.ChannelAnswer).Count == 4);
                await watcher.Hangup(events.Named(EventName.ChannelAnswer)[2].UUID);
                await call;
                // This waits longer than the DelayBeforePlay of 1000. The count staying at 2 from
                // the first call shows that nothing was played after the hangup.
                await Task.Delay(1500);
                Assert.Equal(2, events.Named(EventName.ChannelExecuteComplete).Count);
            }
        }

        [Fact]
        public async Task QueueCallWithoutAgentIsHungUpAfterTheQueueTimeout()
        {
            var (watcher, events) = await StandIn.Watch();
            using (watcher)
            {
                var clock = Stopwatch.StartNew();
                await StandIn.Socket().CallAndPlayFile("loopback/cc_sales/example.com", "example.com", Prompt, DelayBeforePlay: 10, QueueTimeoutSec: 1);
                // The sales queue is expected to have no available agent. With QueueTimeoutSec: 1
                // the call must return after at least 900 ms, and well inside 5000 ms.
                Assert.InRange(clock.ElapsedMilliseconds, 900, 5000);
                await StandIn.Until(() => events.Named(EventName.ChannelHangup).Count == 2);
                // A call that timed out in the queue plays nothing.
                Assert.Empty(events.Named(EventName.ChannelExecuteComplete));
            }
        }

        [Fact]
        public async Task FailedCallReturnsWithoutHangup()
        {
            var (watcher, events) = await StandIn.Watch();
            using (watcher)
            {
                await StandIn.Socket().CallAndPlayFile("user/9999", "example.com", Prompt);
                await Task.Delay(200);
                // A call that fails to set up raises no event at all within 200 ms, not even a
                // hangup.
                Assert.Empty(events);
            }
        }

        [Fact]
        public async Task ShortCallPlaysOnceThenHangsUp()
        {
            var (watcher, events) = await StandIn.Watch();
            using (watcher)
            {
                // The overload without a domain plays the prompt once.
                await StandIn.Socket().CallAndPlayFile("loopback/1000", Prompt);
                await StandIn.Until(() => events.Named(EventName.ChannelHangup).Count == 2);
                Assert.Equal("playback voicemail/vm-saved.wav: FILE PLAYED", Ran(Assert.Single(events.Named(EventName.ChannelExecuteComplete))));
            }
        }

        [Fact]
        public async Task RecordingIsWrittenConfirmedAndPlayedBack()
        {
            // A fresh file name in the temp folder keeps runs from reading each other's
            // recordings. The file is deleted once its existence is checked.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            var (watcher, events) = await StandIn.Watch();
            using (watcher)
            {
                await StandIn.Socket().CallAndRecordFile("loopback/1000", file);
                await StandIn.Until(() => events.Named(EventName.ChannelHangup).Count == 2);
                Assert.True(File.Exists(file));
                File.Delete(file);
                // The expected order is: a prompt to speak, the recording with arguments 20 and
                // 100, a confirmation prompt, then playback of the recorded file.
                Assert.Equal(
                    new[] { "playback voicemail/vm-record_message.wav: FILE PLAYED", "record " + file + " 20 100: +OK", "playback voicemail/vm-saved.wav: FILE PLAYED", "playback " + file + ": FILE PLAYED" },
                    events.Named(EventName.ChannelExecuteComplete).Select(Ran));
            }
        }

        [Fact]
        public async Task SayAndSpeakSendTheTextThenRejectTheCall()
        {
            var (watcher, events) = await StandIn.Watch();
            using (watcher)
            {
                // The expected application data shows the two words joined by the single space
                // already in the text, so the carriage return and line feed are removed, not
                // replaced.
                await StandIn.Socket().CallAndSay("loopback/1000", "Anna \r\nBerg");
                await StandIn.Socket().CallAndSpeak("loopback/1000", "Anna \r\nBerg");
                await StandIn.Until(() => events.Named(EventName.ChannelHangup).Count == 4);
                Assert.Equal(new[] { "say en NAME_PHONETIC N/A Anna Berg: +OK", "speak flite|awb| Anna Berg: +OK" }, events.Named(EventName.ChannelExecuteComplete).Select(Ran));
                // Both calls of each kind end with CALL_REJECTED, not with a normal clearing.
                Assert.All(events.Named(EventName.ChannelHangup), e => Assert.Equal("CALL_REJECTED", e.GetHeader("Hangup-Cause")));
            }
        }

        [Fact]
        public async Task CallsXmlHasARowForEachCallThatIsUp()
        {
            var socket = StandIn.Socket();
            // Not awaited. DelayBeforePlay: 1500 keeps the call up long enough for the calls XML
            // to show a row for it, matched by its caller name.
            var call = socket.CallAndPlayFile("loopback/1000", "example.com", Prompt, MaxLoop: 1, DelayBeforePlay: 1500);
            await StandIn.Until(async () => (await socket.GetCallsXml()).Descendants("cid_name").Any(name => name.Value == "Lantelin"));
            await call;
            // Once the call has returned and ended, the XML has no row left.
            Assert.Empty((await socket.GetCallsXml()).Descendants("row"));
            // An unreachable host gives a document whose root is ERROR instead of throwing.
            Assert.Equal("ERROR", (await new Socket("127.0.0.2").GetCallsXml()).Root.Name.LocalName);
        }
    }
}
