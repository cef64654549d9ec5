using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NEventSocket;
using NEventSocket.FreeSwitch;
using NEventSocketTools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NEventSocketTools.Tests
{
    /// <summary>Starts stubs/FreeSwitchStandIn once, on 127.0.0.1:8021 with its data file, for every test.</summary>
    public static class StandIn
    {
        static StandIn()
        {
            // The stand-in runs in this process; with as few pool threads as cores, a sleep in src/ (ReloadGateways) stalls it.
            System.Threading.ThreadPool.SetMinThreads(8, 8);
            FreeSwitchStandIn.Switch.Start(Path.Combine(AppContext.BaseDirectory, "data.json"));
        }

        public static Socket Socket()
        {
            return new Socket("127.0.0.1");
        }

        /// <summary>A connection subscribed to all events, and the events it has received.</summary>
        public static async Task<(InboundSocket, List<ChannelEvent>)> Watch()
        {
            var watcher = await InboundSocket.Connect("127.0.0.1", 8021, "ClueCon");
            await watcher.SubscribeEvents();
            var events = new List<ChannelEvent>();
            watcher.ChannelEvents.Subscribe(e => { lock (events) events.Add(e); });
            return (watcher, events);
        }

        public static Task Until(Func<bool> condition)
        {
            return Until(() => Task.FromResult(condition()));
        }

        public static async Task Until(Func<Task<bool>> condition)
        {
            for (var waited = 0; !await condition(); waited += 50)
            {
                Assert.True(waited < 5000, "timed out");
                await Task.Delay(50);
            }
        }

        public static List<ChannelEvent> Named(this List<ChannelEvent> events, EventName name)
        {
            lock (events)
                return events.Where(e => e.EventName == name).ToList();
        }
    }
}
