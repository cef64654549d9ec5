/*
 * Exercises Socket's call-center commands against the switch that StandIn starts: listing agents
 * and tiers, turning the pipe-separated replies into objects with ConvertToAgentList and
 * ConvertToTierList, and adding, deleting, reloading and changing agents, queues and tiers. Every
 * test talks to the same switch process, so a change one test makes stays visible to later tests
 * unless that test undoes it. The add-agent test undoes its change by deleting its agent, and the
 * delete-agent test brings its agent back with a reload.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NEventSocket.FreeSwitch;
using Xunit;

namespace NEventSocketTools.Tests
{
    public class CallCenterTests
    {
        [Fact]
        public async Task AgentsAreReadColumnByColumnAndFilteredByDomain()
        {
            var response = await StandIn.Socket().GetCallcenterAgents();
            var a = Assert.Single(response.ConvertToAgentList(), agent => agent.Name == "1000@example.com");
            // The sixteen expected strings line up with the properties in the second array by
            // position. A parser that reads one column too early or too late therefore fails on
            // several of these values at once.
            Assert.Equal(
                new[] { "single_box", "Available", "Waiting", "3", "10", "11", "12", "13", "1767225601", "1767225602", "1767225603", "1767225604", "4", "5", "6", "7" },
                new[] { a.System, a.Status, a.State, a.MaxNoAnswer, a.WrapUpTime, a.RejectDelayTime, a.BusyDelayTime, a.NoAnswerDelayTime, a.LastBridgeStart, a.LastBridgeEnd, a.LastOfferedCall, a.LastStatusChange, a.NoAnswerCount, a.CallsAnswered, a.TalkTime, a.ReadyTime });
            // Passing a domain keeps only agents whose name ends in that domain, in listing order.
            // Exactly these two names are expected, so no agent of another domain may pass the
            // filter.
            Assert.Equal(new[] { "1000@example.com", "1001@example.com" }, response.ConvertToAgentList("example.com").Select(agent => agent.Name));
        }

        [Fact]
        public void ConvertersSkipTheHeaderLeaveOutOkAndGiveNoPartialList()
        {
            // The row has 20 fields: the name at index 0, then "1" to "19" at indexes 1 to 19.
            var row = "1000@example.com" + string.Concat(Enumerable.Range(1, 19).Select(i => "|" + i));
            // Status comes out as "5", so it is read from index 5. Single also shows that the
            // header line and the "+OK" line produce no agent.
            Assert.Equal("5", Assert.Single(new ApiResponse("header\n" + row + "\n+OK\n").ConvertToAgentList()).Status);
            // A second row with only two fields empties the whole result instead of just being
            // dropped.
            Assert.Empty(new ApiResponse("header\n" + row + "\n1001@example.com|short\n+OK").ConvertToAgentList());
            // In this five-field tier row, Position is "1", the last field at index 4.
            Assert.Equal("1", Assert.Single(new ApiResponse("header\nsupport@example.com|1000@example.com|Ready|2|1\n+OK").ConvertToTierList()).Position);
            Assert.Empty(new ApiResponse("header\nsupport@example.com|1000@example.com\n+OK").ConvertToTierList());
        }

        [Fact]
        public async Task AddAgentAddsOnlyANewAgentAndSetsEachKey()
        {
            var socket = StandIn.Socket();
            // The status value contains spaces and parentheses and must come back unchanged in the
            // agent listing.
            var values = new Dictionary<string, string> { ["status"] = "Available (On Demand)", ["max_no_answer"] = "5" };
            Assert.Equal("+OK", (await socket.CallcenterAddAgent("3000@example.com", values)).BodyText);
            // Adding a name that already exists does not answer "+OK"; its body starts with
            // "name|".
            Assert.StartsWith("name|", (await socket.CallcenterAddAgent("3000@example.com", values)).BodyText);
            var agent = Assert.Single((await socket.GetCallcenterAgents()).ConvertToAgentList(), a => a.Name == "3000@example.com");
            Assert.Equal(("Available (On Demand)", "5"), (agent.Status, agent.MaxNoAnswer));
            // Deleting the agent restores the agent set that the other tests expect.
            await socket.CallcenterDeleteAgent("3000@example.com");
        }

        [Fact]
        public async Task DeletedAgentComesBackAsConfiguredOnReload()
        {
            var socket = StandIn.Socket();
            Assert.True((await socket.CallcenterDeleteAgent("2000@other.org")).Success);
            Assert.Empty((await socket.GetCallcenterAgents()).ConvertToAgentList("other.org"));
            socket.CallcenterReloadAgent("2000@other.org");
            // After the reload the agent is listed again, with the status "On Break" that the test
            // expects from its configuration.
            Assert.Equal("On Break", Assert.Single((await socket.GetCallcenterAgents()).ConvertToAgentList("other.org")).Status);
        }

        [Fact]
        public async Task ReloadQueueSucceedsOnlyForAConfiguredQueue()
        {
            Assert.True((await StandIn.Socket().CallcenterReloadQueue("support@example.com")).Success);
            // A queue name the switch does not know makes the reload fail instead of throwing.
            Assert.False((await StandIn.Socket().CallcenterReloadQueue("nobody@example.com")).Success);
        }

        [Fact]
        public async Task TiersAreListedAndFilteredByQueue()
        {
            var tiers = await StandIn.Socket().GetCallcenterTiers();
            // Filtering by "other.org" keeps only tiers whose queue is in that domain, and exactly
            // one is expected.
            var tier = Assert.Single(tiers.ConvertToTierList("other.org"));
            Assert.Equal(("support@other.org", "2000@other.org", "Standby", "2", "1"), (tier.Queue, tier.Agent, tier.State, tier.Level, tier.Position));
            Assert.Contains(tiers.ConvertToTierList(), t => t.Queue == "support@example.com");
        }

        [Fact]
        public async Task SetTierChangesOnlyAnExistingTier()
        {
            var socket = StandIn.Socket();
            var values = new Dictionary<string, string> { ["level"] = "3", ["position"] = "2" };
            Assert.True((await socket.CallcenterSetTier("support@example.com", "1000@example.com", values)).Success);
            var tier = Assert.Single((await socket.GetCallcenterTiers()).ConvertToTierList(), t => t.Queue == "support@example.com");
            Assert.Equal(("3", "2"), (tier.Level, tier.Position));
            // A tier for an agent that has none in the queue is not created; the call reports
            // failure.
            Assert.False((await socket.CallcenterSetTier("support@example.com", "9999@example.com", values)).Success);
        }

        [Fact]
        public async Task TierDeleteRemovesTheTier()
        {
            var socket = StandIn.Socket();
            await socket.CallcenterTierDelete("sales@example.com", "1001@example.com");
            // No tier of the sales queue may remain after the delete.
            Assert.DoesNotContain((await socket.GetCallcenterTiers()).ConvertToTierList(), t => t.Queue == "sales@example.com");
        }
    }
}
