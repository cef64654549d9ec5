// Stand-in for the NEventSocket package: one connection to the switch's event socket. Replies are
// matched to the commands in the order they were sent; events go to ChannelEvents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NEventSocket.FreeSwitch;
using NEventSocket.FreeSwitch.Builders;
using NEventSocket.Util;

namespace NEventSocket.Sockets
{
    public class EventSocket : IDisposable
    {
        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly Stream input;
        private readonly SemaphoreSlim writing = new SemaphoreSlim(1, 1);
        private readonly Queue<TaskCompletionSource<(Dictionary<string, string>, string)>> replies = new Queue<TaskCompletionSource<(Dictionary<string, string>, string)>>();
        private readonly Subject<ChannelEvent> events = new Subject<ChannelEvent>();
        private bool closed;

        protected EventSocket(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
            input = new BufferedStream(stream);
            Greeting = Expect().Task;
            Task.Run(Receive);
        }

        /// <summary>Completes when the switch has asked for auth.</summary>
        protected Task Greeting { get; }

        public bool IsConnected => !closed;

        /// <summary>Every event of this connection, once SubscribeEvents has asked for them.</summary>
        public IObservable<ChannelEvent> ChannelEvents => events.AsObservable();

        public async Task<ApiResponse> SendApi(string command)
        {
            return new ApiResponse((await Send("api " + command)).Body);
        }

        public async Task<CommandReply> SendCommand(string command)
        {
            var (headers, _) = await Send(command);
            return new CommandReply(headers.GetValueOrDefault("Reply-Text"));
        }

        public Task<CommandReply> SendEvent(EventName eventName, IDictionary<string, string> headers = null)
        {
            return SendCommand("sendevent " + eventName.Wire() + MessageBuilder.Headers(headers));
        }

        public Task<CommandReply> SubscribeEvents()
        {
            // This stub always asks for every event in plain format, whereas NEventSocket's
            // SubscribeEvents takes the names of the events to subscribe to.
            return SendCommand("event plain ALL");
        }

        /// <summary>The first event that matches, seen from now on; its continuation does not run on the reading loop.</summary>
        protected Task<ChannelEvent> NextEvent(Func<ChannelEvent, bool> match)
        {
            var next = new TaskCompletionSource<ChannelEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
            events.Where(match).Take(1).Subscribe(e => next.TrySetResult(e), () => next.TrySetException(new IOException("The connection was closed.")));
            return next.Task;
        }

        public void Dispose()
        {
            closed = true;
            client.Dispose();
        }

        private TaskCompletionSource<(Dictionary<string, string>, string)> Expect()
        {
            var reply = new TaskCompletionSource<(Dictionary<string, string>, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (replies)
            {
                if (closed)
                    throw new IOException("The connection is closed.");
                replies.Enqueue(reply);
            }
            return reply;
        }

        private async Task<(Dictionary<string, string> Headers, string Body)> Send(string command)
        {
            Task<(Dictionary<string, string>, string)> reply;
            await writing.WaitAsync();
            try
            {
                reply = Expect().Task;
                Logging.Logger.Log.LogTrace("Send {Command}", command);
                await stream.WriteAsync(Encoding.UTF8.GetBytes(command + "\n\n"));
            }
            finally
            {
                writing.Release();
            }
            return await reply;
        }

        private async Task Receive()
        {
            try
            {
                while (true)
                {
                    var (lines, body) = await MessageBuilder.Read(input);
                    if (lines == null)
                        break;
                    var headers = MessageBuilder.Parse(lines);
                    var type = headers.GetValueOrDefault("Content-Type");
                    if (type == "text/event-plain")
                    {
                        var e = new ChannelEvent(body);
                        Logging.Logger.Log.LogTrace("Event {Name} {UUID}", e.GetHeader("Event-Name"), e.UUID);
                        events.OnNext(e);
                    }
                    else if (type != "text/disconnect-notice")
                    {
                        TaskCompletionSource<(Dictionary<string, string>, string)> reply;
                        lock (replies)
                            reply = replies.Dequeue();
                        reply.TrySetResult((headers, body));
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Log.LogDebug("Connection ended: {Message}", ex.Message);
            }
            lock (replies)
            {
                closed = true;
                while (replies.Count > 0)
                    replies.Dequeue().TrySetException(new IOException("The connection was closed."));
            }
            events.OnCompleted();
        }
    }
}
