/*
 * Checks Socket's registration, gateway and voicemail helpers against the switch from StandIn.
 * This covers SIP registrations and registered users as XML, presence, rebooting a user, gateway
 * status and reload, and voicemail listing, fetching and removal parsed by ConvertToVMList. Some
 * helpers report an unreachable host with an ERROR document, while others throw, and the tests
 * check each in its own way.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NEventSocket.FreeSwitch;
using NEventSocketTools.SocketExtension;
using Xunit;

namespace NEventSocketTools.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// One voicemail line as the switch lists it, with ten colon-separated fields. It is used
        /// both as the expected output of a listing and as parser input.
        /// </summary>
        private const string Message = "1767225900:0:1001:example.com:inbox:/var/voicemail/example.com/1001/msg_3.wav:b1:Carol:1000:45";

        private static bool Registered(string user)
        {
            // GetRegUsers is not awaited; it gives the XDocument directly.
            return StandIn.Socket().GetRegUsers().Descendants("user").Any(u => u.Value == user);
        }

        [Fact]
        public async Task RegistrationsComeAsXml()
        {
            var registrations = XDocument.Parse((await StandIn.Socket().GetSipRegistration()).BodyText);
            Assert.Equal("sip:1000@127.0.0.1:5062", registrations.Descendants("registration").First(r => (string)r.Element("user") == "1000@example.com").Element("contact").Value);
            Assert.True(Registered("1000@example.com"));
            // GetRegUsers reports an unreachable host with an ERROR root, while RebootRegUser and
            // ReloadGateways throw.
            Assert.Equal("ERROR", new Socket("127.0.0.2").GetRegUsers().Root.Name.LocalName);
        }

        [Fact]
        public async Task PresenceIsTheStatusOfTheRegistration()
        {
            Assert.Equal("Registered(UDP)", await StandIn.Socket().GetUserPresence("1000@example.com"));
        }

        [Fact]
        public async Task RebootedUserIsNoLongerRegistered()
        {
            await StandIn.Socket().RebootRegUser("1001@example.com");
            // After the reboot the user is no longer among the registered users.
            Assert.False(Registered("1001@example.com"));
            await Assert.ThrowsAnyAsync<Exception>(() => new Socket("127.0.0.2").RebootRegUser("1001@example.com"));
        }

        [Fact]
        public async Task GatewayStatusIsXmlOrAnError()
        {
            var socket = StandIn.Socket();
            Assert.Equal("REGED", (await socket.GatewayStatus("provider")).Root.Element("state").Value);
            // An unknown gateway gives an ERROR root instead of throwing.
            Assert.Equal("ERROR", (await socket.GatewayStatus("nowhere")).Root.Name.LocalName);
        }

        [Fact]
        public async Task ReloadGatewaysDropsTheGatewayAndTakesItBack()
        {
            var socket = StandIn.Socket();
            // Off the test's synchronization context, whose thread the 1 s sleep between the two commands would block.
            var reload = Task.Run(() => socket.ReloadGateways("provider"));
            // While the reload runs, the gateway first disappears, so its status turns to ERROR.
            // After the reload it comes back with a gateway root.
            await StandIn.Until(async () => (await socket.GatewayStatus("provider")).Root.Name == "ERROR");
            await reload;
            await StandIn.Until(async () => (await socket.GatewayStatus("provider")).Root.Name == "gateway");
            await Assert.ThrowsAnyAsync<Exception>(() => new Socket("127.0.0.2").ReloadGateways("provider"));
        }

        [Fact]
        public async Task VoicemailListGivesEachMessageWithItsFieldsAndFiltersByDomain()
        {
            var list = await StandIn.Socket().vm_list("1001@example.com");
            var m = Assert.Single(list.ConvertToVMList("example.com"));
            // Joining the ten parsed fields with ":" must give back the original line, which
            // proves the field order.
            Assert.Equal(Message, string.Join(":", m.created_epoch, m.read_epoch, m.username, m.domain, m.in_folder, m.file_path, m.uuid, m.cid_name, m.cid_number, m.message_len));
            // The domain filter drops the message when the domain does not match.
            Assert.Empty(list.ConvertToVMList("other.org"));
        }

        [Fact]
        public void VoicemailLineThatCannotBeReadEmptiesTheList()
        {
            // The trailing "+OK" line is skipped, not parsed as a message.
            Assert.Single(new ApiResponse(Message + "\n+OK").ConvertToVMList());
            // A single line that cannot be read empties the whole list.
            Assert.Empty(new ApiResponse(Message + "\nnot:a:message").ConvertToVMList());
        }

        [Fact]
        public async Task OneVoicemailMessageIsFetched()
        {
            var message = await StandIn.Socket().vm_fsdb_msg_get("example.com", "1000", "a1");
            // The fetched body contains the requested message's uuid as one colon-separated field.
            Assert.Contains(":a1:Alice:", message.BodyText);
        }

        [Fact]
        public async Task RemovedVoicemailIsGoneAndAnUnknownOneFails()
        {
            var socket = StandIn.Socket();
            Assert.True((await socket.RemoveVoiceMail("1000@example.com", "a2")).Success);
            Assert.DoesNotContain((await socket.vm_list("1000@example.com")).ConvertToVMList(), m => m.uuid == "a2");
            // Removing the same message a second time fails, because it is already gone.
            Assert.False((await socket.RemoveVoiceMail("1000@example.com", "a2")).Success);
        }
    }
}
