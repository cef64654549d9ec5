/*
 * Wraps a FreeSWITCH event socket connection for one host, port and password, and offers
 * call-center, voicemail, registration, gateway and SIP NOTIFY and presence operations. Most
 * methods open a fresh InboundSocket with Connect, send one or a few api or event commands, and
 * dispose it when their using block ends, so they need no setup. PhoneCheckSync, PHONE_FEATURE,
 * Notify and SendMessage without a connection argument go through the shared socket field instead.
 * Open must have connected that field first, and Close disposes it. Most caller-supplied values
 * pass through CommandArgument before they are spliced into command text. SocketTestExt adds a
 * connect-and-disconnect reachability check.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using NEventSocket;
using NEventSocket.FreeSwitch;
using NEventSocket.FreeSwitch.Builders;
using NEventSocket.Logging;
using NEventSocket.Sockets;
using NEventSocket.Util;

namespace NEventSocketTools
{
    public class Socket
    {
        /// <summary>
        /// Shared long-lived connection, null until Open succeeds. Only the methods that send on
        /// the shared socket use it; the other methods ignore it and connect on their own.
        /// </summary>
        public InboundSocket socket;
        /// <summary>
        /// Replaces the static logger that every Socket instance uses for all later log calls. The
        /// extension classes keep their own loggers.
        /// </summary>
        public static void SetLogProvider(NLog.Logger logProvider)
        {
            Log = logProvider;
        }
        private static NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards values spliced into command text. A carriage return or line feed throws
        /// ArgumentException, because the commands and the header block built in SendMessage are
        /// separated by line breaks, and a break would start a new protocol line. Null and other
        /// strings come back unchanged, so the call can sit inline inside an interpolated string.
        /// </summary>
        private static string CommandArgument(string value)
        {
            if (value != null && (value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0))
                throw new ArgumentException("Line breaks are not allowed in command arguments.");
            return value;
        }
        /// <summary>
        /// Supplies the port for every Connect call; the host used for connecting comes from
        /// ActiveIPEndPointString.
        /// </summary>
        public IPEndPoint ActiveIPEndPoint { get; set; }
        /// <summary>
        /// Host string passed to every Connect call; both constructors set it together with
        /// ActiveIPEndPoint.
        /// </summary>
        public string ActiveIPEndPointString { get; set; }
        /// <summary>
        /// Event socket password sent on every connection; it has a default and can be changed
        /// before Open or any command.
        /// </summary>
        public string Password { get; set; } = "ClueCon";
        /// <summary>
        /// Takes the port from the endpoint and the host from its address text, so an endpoint on
        /// port 9000 connects on 9000. Each construction also configures NEventSocket logging with
        /// a new LoggerFactory.
        /// </summary>
        public Socket(IPEndPoint endPoint)
        {
            NEventSocket.Logging.Logger.Configure(new Microsoft.Extensions.Logging.LoggerFactory());
            ActiveIPEndPoint = endPoint;
            ActiveIPEndPointString = endPoint.Address.ToString();
        }
        /// <summary>
        /// IPAddress.Parse throws FormatException for a hostname or malformed text. The port is
        /// always 8021, and the string as given is kept as the connect host.
        /// </summary>
        public Socket(string ipaddress)
        {
            NEventSocket.Logging.Logger.Configure(new Microsoft.Extensions.Logging.LoggerFactory());
            ActiveIPEndPoint = new IPEndPoint(IPAddress.Parse(ipaddress), 8021);
            ActiveIPEndPointString = ipaddress;
        }
        /// <summary>
        /// Connects the shared socket only when it is missing or no longer connected, disposing the
        /// stale one first, so repeated calls reuse a live connection.
        /// </summary>
        public async Task Open()
        {
            if (socket == null || !socket.IsConnected)
            {
                socket?.Dispose();
                socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password);
            }
        }
        /// <summary>
        /// Disposes the shared socket without clearing the field; Open must have been called first.
        /// </summary>
        public void Close()
        {
            socket.Dispose();
        }
        /// <summary>
        /// Sends a raw command over a one-off connection and returns its reply. The text is not
        /// checked by CommandArgument, and connect or send failures reach the caller.
        /// </summary>
        public async Task<CommandReply> SendCommand(string command)
        {
            try
            {
                using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
                {
                    return await socket.SendCommand(command);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Fires an event with optional headers over a one-off connection; failures reach the
        /// caller.
        /// </summary>
        public async Task<CommandReply> SendEvent(EventName eventName, IDictionary<string, string> headers = null)
        {
            try
            {
                using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
                {
                    return await socket.SendEvent(eventName, headers);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Runs an api command over a one-off connection and returns the response; the command text
        /// is not checked.
        /// </summary>
        public async Task<ApiResponse> SendApi(string command)
        {
            try
            {
                using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
                {
                    return await socket.SendApi(command);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Sends vm_fsdb_msg_get with the fixed words 0 and default ahead of domain, user and uuid,
        /// each checked by CommandArgument.
        /// </summary>
        public async Task<ApiResponse> vm_fsdb_msg_get(string domain, string user, string uuid)
        {
            ApiResponse apiResponse;
            using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
            {
                apiResponse = await socket.SendApi($"vm_fsdb_msg_get 0 default {CommandArgument(domain)} {CommandArgument(user)} {CommandArgument(uuid)}")
                    .ConfigureAwait(false);
            }
            return apiResponse;
        }
        /// <summary>
        /// Lists voicemail for a user given as a single user-and-domain argument.
        /// </summary>
        public async Task<ApiResponse> vm_list(string userWithDomain)
        {
            ApiResponse apiResponse;
            using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
            {
                apiResponse = await socket.SendApi($"vm_list {CommandArgument(userWithDomain)}")
                    .ConfigureAwait(false);
            }
            return apiResponse;
        }
        /// <summary>
        /// Returns the raw api response for the internal profile's registrations; no parsing
        /// happens here.
        /// </summary>
        public async Task<ApiResponse> GetSipRegistration()
        {
            ApiResponse response;
            using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
            {
                response = await socket.SendApi("sofia xmlstatus profile internal reg")
                    .ConfigureAwait(false);

            }

            return response;
        }
        /// <summary>
        /// Returns the raw agent list from callcenter_config, unparsed.
        /// </summary>
        public async Task<ApiResponse> GetCallcenterAgents()
        {
            ApiResponse response;
            using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
            {
                response = await socket.SendApi("callcenter_config agent list")
                    .ConfigureAwait(false);
            }
            return response;
        }
        /// <summary>
        /// Runs the reload on the thread pool, and Wait blocks the caller until it finishes, so
        /// connect or send failures surface wrapped in an AggregateException.
        /// </summary>
        public void CallcenterReloadAgent(string agent)
        {
            Task.Run(async () =>
            {
                using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
                {
                    await socket.SendApi("callcenter_config agent reload " + CommandArgument(agent))
                            .ConfigureAwait(false);
                }
            }).Wait();
        }
        /// <summary>
        /// Creates the agent if needed, then applies each key/value setting on the same connection.
        /// </summary>
        public async Task<ApiResponse> CallcenterAddAgent(string agent, Dictionary<string, string> keyValues)
        {
            ApiResponse response;
            using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
            {
                response = await socket.SendApi($"callcenter_config agent list {CommandArgument(agent)}")
                    .ConfigureAwait(false);
                // A failed lookup, or a body shorter than 10 characters, leads to an add with type
                // callback. For example, a 5-character body triggers the add, while a full agent
                // row does not. The method returns this list or add reply, never a set reply.
                if (!response.Success || (response.BodyText.Length < 10))
                {
                    response = await socket.SendApi($"callcenter_config agent add {agent} callback")
                    .ConfigureAwait(false);
                }
                // A throw for one key is logged, and the loop moves on to the next key, so the
                // settings are applied best-effort and their replies are discarded.
                foreach (var item in keyValues)
                {
                    try
                    {
                        Log.Trace("Send " + item.Key);
                        await socket.SendApi($"callcenter_config agent set {CommandArgument(item.Key)} {agent} {CommandArgument(item.Value)}")
                           .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("CallcenterAddAgent() ({0})".Fmt(ex.Message));
                    }
                }
            }
            return response;
        }
        /// <summary>
        /// Removes the agent with callcenter_config agent del and returns the api response.
        /// </summary>
        public async Task<ApiResponse> CallcenterDeleteAgent(string agent)
        {
            using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
            {
                return await socket.SendApi("callcenter_config agent del " + CommandArgument(agent))
                    .ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Unlike most of the other methods, this await has no ConfigureAwait(false), so it resumes
        /// on the captured context.
        /// </summary>
        public async Task<ApiResponse> CallcenterReloadQueue(string queue)
        {
            using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
            {
                return await socket.SendApi("callcenter_config queue reload " + CommandArgument(queue));
            }
        }
        /// <summary>
        /// Returns the raw tier list, unparsed.
        /// </summary>
        public async Task<ApiResponse> GetCallcenterTiers()
        {
            ApiResponse response;
            using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
            {
                response = await socket.SendApi("callcenter_config tier list")
                    .ConfigureAwait(false);

            }

            return response;
        }
        /// <summary>
        /// Sends each key/value as its own tier set command for the queue and agent pair, all on
        /// one connection.
        /// </summary>
        public async Task<ApiResponse> CallcenterSetTier(string queue, string agent, Dictionary<string, string> keyValues)
        {
            ApiResponse response = null;
            using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
            {
                // Failures for a key are logged and skipped. The result is the reply of the last
                // set that completed; with an empty dictionary, or when every set throws, it stays
                // null.
                foreach (var item in keyValues)
                {
                    try
                    {
                        Log.Trace("Send " + item.Key);
                        response = await socket.SendApi($"callcenter_config tier set {CommandArgument(item.Key)} {CommandArgument(queue)} {CommandArgument(agent)} {CommandArgument(item.Value)}")
                           .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("CallcenterSetTier() ({0})".Fmt(ex.Message));
                    }
                }
            }
            return response;
        }
        /// <summary>
        /// Removes the queue-agent tier. Failures, including connect errors, are logged and
        /// swallowed, so the caller never sees them.
        /// </summary>
        public async Task CallcenterTierDelete(string queue, string agent)
        {
            try
            {
                using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
                {
                    await socket.SendApi("callcenter_config tier del " + CommandArgument(queue) + " " + CommandArgument(agent));
                }
            }
            catch (Exception ex)
            {
                Log.Error("CallcenterTierDelete() ({0})".Fmt(ex.Message));
            }
        }

        /// <summary>
        /// Works on the shared socket, so Open must have succeeded first. It sends the
        /// do-not-disturb message through PHONE_FEATURE, then a NOTIFY carrying
        /// check-sync;reboot=false for the user and call id. Outcomes and exceptions are only
        /// logged, so callers cannot observe a failure.
        /// </summary>
        public async Task PhoneCheckSync(string user, string call_id)
        {
            try
            {
                await PHONE_FEATURE(user, call_id);
                Log.Debug("PhoneCheckSync({0})".Fmt(user));
                
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("profile", "internal");
                headers.Add("event-string", "check-sync;reboot=false");
                headers.Add("user", user);
                headers.Add("call-id", call_id);
                headers.Add("host", "pbx.example");
                headers.Add("content-type", "application/simple-message-summary");
                var response = await socket.SendEvent(EventName.Notify, headers);

                if (response.Success)
                {
                    Log.Debug("PhoneCheckSync response: " + response.ReplyText);
                }
                else
                {
                    Log.Error("PhoneCheckSync response: " + response.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                Log.Error("QuaviRix.Freeswitch.socket.PhoneCheckSync(string user) ({0})".Fmt(ex.Message));
            }
        }
        /// <summary>
        /// Builds a SetDoNotDisturb XML body with the user as device and doNotDisturbOn set to on.
        /// It sends the body as a NOTIFY over the shared socket through SendMessage, using the
        /// csta+xml content type. Returns the reply, or null after logging when anything throws.
        /// </summary>
        public async Task<CommandReply> PHONE_FEATURE(string user, string call_id)
        {
            try
            {
                Log.Debug("PhoneCheckSync({0})".Fmt(user));
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("profile", "internal");
                headers.Add("event-string", "uaCSTA");
                headers.Add("user", user);
                headers.Add("host", "pbx.example");
                headers.Add("content-type", "application/csta+xml");
                var payload = ("<?xml version = \"1.0\" encoding = \"UTF-8\" ?>\r\n                    " +
                                "<SetDoNotDisturb xmlns = \"http://www.ecma-international.org/standards/ecma-323/csta/ed3\">\r\n                      " +
                                "<device>{0}</device>\r\n                        " +
                                "<doNotDisturbOn>{1}</doNotDisturbOn>\r\n                    </SetDoNotDisturb>")
                                .Fmt(user, "on");
                var response = await SendMessage(EventName.Notify.ToString(), headers, payload);
                if (response.Success)
                {
                    Log.Debug("PhoneCheckSync response: " + response.ReplyText);
                }
                else
                {
                    Log.Error("PhoneCheckSync response: " + response.ErrorMessage);
                }
                return response;
            }
            catch (Exception ex)
            {
                Log.Error("QuaviRix.Freeswitch.socket.PhoneCheckSync(string user) ({0})".Fmt(ex.Message));
                return null;
            }
        }
        /// <summary>
        /// Sends a plain-text body to the user at the given domain over the shared socket; the
        /// result is only logged.
        /// </summary>
        public async Task SendMessage(string user, string domain, string Message)
        {
            try
            {
                Log.Debug("SendMessage({0})".Fmt(user));
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("profile", "internal");
                headers.Add("user", user);
                headers.Add("host", domain);
                headers.Add("content-type", "text/plain");
                // Binds to the four-parameter overload because headers is a dictionary, not a
                // string; that overload returns null on failure.
                var response = await SendMessage("SEND_MESSAGE", headers, Message);

                if (response.Success)
                {
                    Log.Debug("PhoneCheckSync response: " + response.ReplyText);
                }
                else
                {
                    Log.Error("PhoneCheckSync response: " + response.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                Log.Error("QuaviRix.Freeswitch.socket.PhoneCheckSync(string user) ({0})".Fmt(ex.Message));
            }
        }
        /// <summary>
        /// Builds the sendevent command by hand so that a body can follow the headers. The event
        /// name goes on the first line, followed by one key: value line per header. When body is
        /// non-null, a content-length line, a blank line, the body and a final newline follow. The
        /// event name and every header key and value pass CommandArgument, while the body may hold
        /// line breaks because its length is declared.
        /// </summary>
        public async Task<CommandReply> SendMessage(string eventName, IDictionary<string, string> headers = null, string body = null, InboundSocket connection = null)
        {
            try
            {
                if (eventName == null)
                    throw new ArgumentNullException(nameof(eventName));
                CommandArgument(eventName);
                if (headers == null)
                    headers = new Dictionary<string, string>();

                var builder = new StringBuilder();

                foreach (var header in headers)
                {
                    builder.AppendFormat("{0}: {1}", CommandArgument(header.Key), CommandArgument(header.Value));
                    builder.Append("\n");
                }

                if (body != null)
                {
                    // The length counts UTF-8 bytes, not characters, so a body of "héllo" declares
                    // 6 because é takes two bytes.
                    builder.AppendFormat("content-length: {0}", Encoding.UTF8.GetByteCount(body));
                    builder.Append("\n");
                    builder.Append("\n");
                    builder.Append(body);
                    builder.Append("\n");
                }

                // Uses the given connection when one is supplied, otherwise the shared socket. Any
                // failure is logged with the inner exception's message when there is one, and null
                // is returned instead of throwing.
                return await (connection ?? socket).SendCommand("sendevent {0}\n{1}".Fmt(eventName, builder.ToString()));
            }
            catch (Exception ex)
            {
                Log.Error("SendMessage ({0})".Fmt((ex.InnerException ?? ex).Message));
                return null;
            }
        }
        /// <summary>
        /// Sends a NOTIFY whose only header is profile internal over the shared socket; the result
        /// and errors are only logged.
        /// </summary>
        public async Task Notify()
        {
            try
            {
                Log.Debug("Notify()");
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("profile", "internal");
                var response = await socket.SendEvent(EventName.Notify, headers);

                if (response.Success)
                {
                    Log.Debug("Notify response: " + response.ReplyText);
                }
                else
                {
                    Log.Error("Notify response: " + response.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                Log.Error("QuaviRix.Freeswitch.socket.Notify() ({0})".Fmt(ex.Message));
            }
        }
        /// <summary>
        /// Being async void, the method cannot be awaited, and its errors cannot be caught by the
        /// caller, so the catch below handles them. It sends a NOTIFY with an XML status screen
        /// (timeout 45, text Lunch, forward icon) on its own connection, which it passes to
        /// SendMessage instead of using the shared socket.
        /// </summary>
        public async void Diversion(string call_id)
        {
            var uuid = "123456789";
            var display = "Lunch";
            var timeout = "45";
            var payload = "<?xml version=\"1.0\"?><YealinkIPPhoneStatus Beep=\"yes\" wrapList=\"no\" Timeout=\"{0}\"><Session>0</Session><Message Size =\"large\" Align=\"center\" Icon=\"Forward\">{1}</Message></YealinkIPPhoneStatus>".Fmt(timeout, display);

            Log.Debug("Diversion()");
            try
            {
                using (var connection = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("profile", "internal");
                    headers.Add("user", "514@pbx.example");
                    headers.Add("call-id", call_id);
                    headers.Add("host", "pbx.example");
                    headers.Add("unique-id", uuid);
                    headers.Add("CSeq", "1300 NOTIFY");
                    headers.Add("Event", "yealink-xml");
                    headers.Add("Content-Type", "application/xml");
                    var response = await SendMessage(EventName.Notify.ToString(), headers, payload, connection);
                    Log.Debug("Diversion() response: " + response.ReplyText);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Diversion() ({0})".Fmt(ex.Message));
            }
        }

        /// <summary>
        /// Also async void: fires a PresenceIn event on a one-off connection with the given
        /// answer-state and unique-id plus fixed sip, presence and dialog headers. Errors are
        /// logged, not returned.
        /// </summary>
        public async void Presence(string state, string uuid)
        {
            Log.Debug("Presence()");
            try
            {
                using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("proto", "sip");
                    headers.Add("event_type", "presence");
                    headers.Add("alt_event_type", "dialog");
                    headers.Add("Presence-Call-Direction", "outbound");
                    headers.Add("from", "514@pbx.example");
                    headers.Add("login", "514@pbx.example");
                    headers.Add("answer-state", state);
                    headers.Add("unique-id", uuid);
                    var response = await socket.SendEvent(EventName.PresenceIn, headers);
                    Log.Debug("Presence() response: " + response.ReplyText);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Presence() ({0})".Fmt(ex.Message));
            }
        }

        /// <summary>
        /// Kills the named gateway on the external profile, waits one second, then rescans with
        /// reloadxml, all on one connection. Thread.Sleep blocks the thread instead of awaiting,
        /// and throw; rethrows with the stack trace kept.
        /// </summary>
        public async Task ReloadGateways(string gateway)
        {
            try
            {
                using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
                {
                    await socket.SendApi("sofia profile external killgw " + CommandArgument(gateway));
                    System.Threading.Thread.Sleep(1000);
                    await socket.SendApi("sofia profile external rescan reloadxml");
                }
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Flushes the user's inbound registrations on the internal profile with the reboot flag.
        /// </summary>
        public async Task RebootRegUser(string user)
        {
            using (var socket = await InboundSocket.Connect(ActiveIPEndPointString, ActiveIPEndPoint.Port, Password))
            {
                await socket.SendApi("sofia profile internal flush_inbound_reg " + CommandArgument(user) + " reboot");
            }
        }
    }
    public static class SocketTestExt
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("NEventSocketTools");
        /// <summary>
        /// Connects with the socket's host, port and password and disposes the connection at once,
        /// which shows the endpoint answers and accepts the login. A failure is logged and
        /// rethrown, and the Done trace is written either way.
        /// </summary>
        public static async Task SocketTest(this Socket source)
        {
            try
            {
                Log.Trace("SocketTest Start");
                var socketTest = await InboundSocket.Connect(source.ActiveIPEndPointString, source.ActiveIPEndPoint.Port, source.Password);

                Log.Trace("SocketTest OK");
                socketTest.Dispose();
            }
            catch (Exception ex)
            {
                Log.Trace("SocketTest Fail");
                Log.Error(ex.Message);
                throw ex;
            }
            finally
            {
                Log.Trace("SocketTest Done");
            }
        }
    }
}
