// Stand-in for the NEventSocket package: a connection this side opens to the switch, and the call
// commands src/ runs on it. The call members wait for the events of their channel, so the caller
// subscribes with SubscribeEvents first.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Threading.Tasks;
using NEventSocket.FreeSwitch;
using NEventSocket.Sockets;
using NEventSocket.Util;

namespace NEventSocket
{
    public class InboundSocket : EventSocket
    {
        private InboundSocket(TcpClient client) : base(client)
        {
        }

        /// <summary>Connects and authenticates; a refused connection or a wrong password throws.</summary>
        public static async Task<InboundSocket> Connect(string host, int port, string password)
        {
            // This stub has no connection timeout, which NEventSocket's Connect takes as an
            // optional argument.
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(host, port);
            }
            catch
            {
                client.Dispose();
                throw;
            }
            var socket = new InboundSocket(client);
            try
            {
                await socket.Greeting;
                var reply = await socket.SendCommand("auth " + password);
                if (!reply.Success)
                    throw new UnauthorizedAccessException("The switch refused the password: " + reply.ReplyText);
                return socket;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        /// <summary>Places a call that runs the dialplan application named by dialplan when answered.</summary>
        public async Task<OriginateResult> OriginateOld(string endpoint, OriginateOptions options = null, string dialplan = "park")
        {
            var answers = new List<ChannelEvent>();
            using (ChannelEvents.Where(e => e.EventName == EventName.ChannelAnswer).Subscribe(answers.Add))
            {
                var response = await SendApi("originate {0}{1} &{2}()".Fmt(options ?? new OriginateOptions(), endpoint, dialplan));
                if (!response.Success)
                    return new OriginateResult { HangupCause = StringExtensions.Parse<HangupCause>(response.ErrorMessage) };
                var uuid = response.BodyText.Substring(3).Trim();
                return new OriginateResult
                {
                    Success = true,
                    ChannelData = answers.Find(e => e.UUID == uuid) ?? new ChannelEvent("Unique-ID: " + uuid),
                };
            }
        }

        public IDisposable OnHangup(string uuid, Action<ChannelEvent> handler)
        {
            return ChannelEvents.Where(e => e.EventName == EventName.ChannelHangup && e.UUID == uuid).Subscribe(handler);
        }

        /// <summary>Runs a dialplan application on the channel and waits until it ends or the channel hangs up.</summary>
        public async Task<PlayResult> ExecuteApplication(string uuid, string application, string applicationArguments, bool eventLock, bool async)
        {
            var eventUuid = Guid.NewGuid().ToString();
            var end = NextEvent(e => (e.EventName == EventName.ChannelExecuteComplete && e.GetHeader("Application-UUID") == eventUuid)
                || (e.EventName == EventName.ChannelHangup && e.UUID == uuid));
            var reply = await SendCommand("sendmsg {0}\ncall-command: execute\nexecute-app-name: {1}\nexecute-app-arg: {2}\nevent-uuid: {3}\nevent-lock: {4}\nasync: {5}"
                .Fmt(uuid, application, applicationArguments, eventUuid, eventLock.ToString().ToLowerInvariant(), async.ToString().ToLowerInvariant()));
            if (!reply.Success)
                return new PlayResult { ResponseText = reply.ReplyText };
            var ended = await end;
            var response = ended.GetHeader("Application-Response") ?? ended.GetHeader("Hangup-Cause");
            return new PlayResult
            {
                Success = ended.EventName == EventName.ChannelExecuteComplete && !response.StartsWith("-ERR") && response != "FILE NOT FOUND",
                ResponseText = response,
            };
        }

        public Task<PlayResult> Play(string uuid, string file)
        {
            return ExecuteApplication(uuid, "playback", file, false, false);
        }

        public Task<PlayResult> Say(string uuid, SayOptions options)
        {
            var method = options.Method == SayMethod.NA ? "N/A" : options.Method.Wire();
            return ExecuteApplication(uuid, "say", "en {0} {1} {2}".Fmt(options.Type.Wire(), method, options.Text), false, false);
        }

        public Task<CommandReply> Hangup(string uuid, HangupCause cause = HangupCause.NormalClearing)
        {
            return SendCommand("sendmsg {0}\ncall-command: hangup\nhangup-cause: {1}".Fmt(uuid, cause.Wire()));
        }
    }
}
