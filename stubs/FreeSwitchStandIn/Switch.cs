// Plain stand-in for the FreeSWITCH switch, not the switch itself: a console program on
// 127.0.0.1:8021 (password ClueCon) that answers the event-socket commands src/ sends from
// data.json and its own state in memory, and prints a line for each command it takes and each
// event it fires. Calls are answered at once and carry no media.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using NEventSocket.FreeSwitch.Builders;

namespace FreeSwitchStandIn
{
    public static class Switch
    {
        private const string AgentColumns = "name|system|uuid|type|contact|status|state|max_no_answer|wrap_up_time|reject_delay_time|busy_delay_time|no_answer_delay_time|last_bridge_start|last_bridge_end|last_offered_call|last_status_change|no_answer_count|calls_answered|talk_time|ready_time";
        private const string TierColumns = "queue|agent|state|level|position";
        private const string MessageFields = "created_epoch:read_epoch:username:domain:in_folder:file_path:uuid:cid_name:cid_number:message_len";
        private static readonly Dictionary<string, Dictionary<string, string>> channels = new Dictionary<string, Dictionary<string, string>>();
        private static readonly List<Stream> subscribers = new List<Stream>();
        private static string dataFile;
        private static Dictionary<string, List<Dictionary<string, string>>> data;

        public static async Task Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data.json"));
            await Task.Delay(Timeout.Infinite);
        }

        /// <summary>Loads the data file and starts listening; the connections are served in the background.</summary>
        public static void Start(string file)
        {
            dataFile = Path.GetFullPath(file);
            data = Load();
            // The listener is fixed to loopback port 8021, whereas FreeSWITCH reads the event
            // socket's listen address and port from its configuration.
            var listener = new TcpListener(IPAddress.Loopback, 8021);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:8021, data from " + dataFile);
            Task.Run(async () =>
            {
                while (true)
                    _ = Serve(await listener.AcceptTcpClientAsync());
            });
        }

        private static Dictionary<string, List<Dictionary<string, string>>> Load()
        {
            return JsonSerializer.Deserialize<Dictionary<string, List<Dictionary<string, string>>>>(File.ReadAllText(dataFile));
        }

        private static async Task Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var input = new BufferedStream(stream);
                var authenticated = false;
                Write(stream, "Content-Type: auth/request");
                try
                {
                    while (true)
                    {
                        var (lines, body) = await MessageBuilder.Read(input);
                        if (lines == null)
                            break;
                        var command = lines[0];
                        Console.WriteLine("command: " + command);
                        if (!authenticated)
                        {
                            // Only the exact password ClueCon is accepted; FreeSWITCH checks
                            // against the password in its event socket configuration, whose
                            // default is ClueCon.
                            authenticated = command == "auth ClueCon";
                            Reply(stream, authenticated ? "+OK accepted" : "-ERR invalid");
                            if (!authenticated)
                                break;
                        }
                        else if (command == "exit")
                        {
                            // This stub only replies and closes, whereas FreeSWITCH follows the
                            // +OK bye reply with a text/disconnect-notice message before it closes
                            // the connection.
                            Reply(stream, "+OK bye");
                            break;
                        }
                        else if (command.StartsWith("api "))
                        {
                            string output;
                            lock (channels)
                                output = Api(command.Substring(4));
                            Write(stream, "Content-Type: api/response", output + "\n");
                        }
                        else if (command.StartsWith("event "))
                        {
                            // The format and event names after "event" are ignored, and the
                            // connection gets every event fired, always in plain format;
                            // FreeSWITCH sends only the listed events, in the format asked for
                            // (plain, json or xml).
                            lock (subscribers)
                                subscribers.Add(stream);
                            Reply(stream, "+OK event listener enabled plain");
                        }
                        else if (command.StartsWith("sendevent "))
                        {
                            var headers = MessageBuilder.Parse(lines.Skip(1));
                            headers.Remove("Content-Length");
                            lock (channels)
                                Reply(stream, "+OK " + Fire(command.Substring(10).ToUpperInvariant(), headers, body));
                        }
                        else if (command.StartsWith("sendmsg "))
                        {
                            lock (channels)
                                SendMsg(stream, command.Substring(8), MessageBuilder.Parse(lines.Skip(1)));
                        }
                        else
                        {
                            Reply(stream, "-ERR command not found");
                        }
                    }
                }
                catch (IOException)
                {
                }
                lock (subscribers)
                    subscribers.Remove(stream);
            }
        }

        /// <summary>Header lines, then an empty line, or a content-length header, an empty line and the body.</summary>
        private static string Frame(string headers, string body)
        {
            return body == null ? headers + "\n\n" : string.Format("{0}\nContent-Length: {1}\n\n{2}", headers, Encoding.UTF8.GetByteCount(body), body);
        }

        private static void Write(Stream stream, string headers, string body = null)
        {
            var text = Frame(headers, body);
            lock (stream)
            {
                stream.Write(Encoding.UTF8.GetBytes(text));
                stream.Flush();
            }
        }

        private static void Reply(Stream stream, string text)
        {
            Write(stream, "Content-Type: command/reply\nReply-Text: " + text);
        }

        /// <summary>Sends the event to every subscribed connection and gives its Event-UUID.</summary>
        private static string Fire(string name, Dictionary<string, string> headers, string body = null)
        {
            var uuid = Guid.NewGuid().ToString();
            var text = Frame($"Event-Name: {name}\nEvent-UUID: {uuid}"
                + MessageBuilder.Headers(headers.Select(h => KeyValuePair.Create(h.Key, Uri.EscapeDataString(h.Value)))), body);
            Console.WriteLine("event: {0} {1}{2}", name, string.Join(", ", headers.Select(h => h.Key + "=" + h.Value)), body == null ? "" : "\n" + body);
            lock (subscribers)
            {
                foreach (var subscriber in subscribers)
                {
                    try
                    {
                        Write(subscriber, "Content-Type: text/event-plain", text);
                    }
                    catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                    {
                    }
                }
            }
            return uuid;
        }

        private static string Api(string line)
        {
            var w = line.Split(' ').Concat(Enumerable.Repeat("", 6)).ToArray();
            switch (w[0])
            {
                case "callcenter_config":
                    return CallCenter(line, w);
                case "vm_list":
                    return string.Join("\n", data["voicemail"].Where(m => m["username"] + "@" + m["domain"] == w[1]).Select(MessageLine));
                case "vm_fsdb_msg_get":
                    var message = data["voicemail"].Find(m => m["domain"] == w[3] && m["username"] == w[4] && m["uuid"] == w[5]);
                    return message == null ? "-ERR no such message" : MessageLine(message);
                case "vm_delete":
                    return data["voicemail"].RemoveAll(m => m["username"] + "@" + m["domain"] == w[1] && m["uuid"] == w[2]) > 0 ? "+OK" : "-ERR no such message";
                case "sofia_presence_data":
                    return Registration(w[2].Substring(Math.Min(2, w[2].Length)))?.GetValueOrDefault("status") ?? "";
                case "sofia":
                    return Sofia(w);
                case "originate":
                    return Originate(line.Substring(10));
                // Each row gives only uuid, caller id, dest and a callstate that is always ACTIVE,
                // whereas FreeSWITCH reports each call's real state and many more columns.
                case "show" when line == "show detailed_calls as xml":
                    return new XElement("result", new XAttribute("row_count", channels.Count), channels.Select((c, i) => new XElement("row",
                        new XAttribute("row_id", i + 1),
                        new XElement("uuid", c.Key),
                        new XElement("cid_name", c.Value.GetValueOrDefault("origination_caller_id_name", "")),
                        new XElement("cid_num", c.Value.GetValueOrDefault("origination_caller_id_number", "")),
                        new XElement("dest", c.Value["dest"]),
                        new XElement("callstate", "ACTIVE")))).ToString();
                default:
                    return "-ERR " + w[0] + " Command not found";
            }
        }

        private static string CallCenter(string line, string[] w)
        {
            var agents = data["agents"];
            var tiers = data["tiers"];
            var agent = agents.Find(a => a["name"] == w[3]);
            switch (w[1] + " " + w[2])
            {
                case "agent list":
                    return Table(AgentColumns, agents.Where(a => w[3] == "" || a == agent));
                case "agent add":
                    if (agent != null)
                        return "-ERR Agent already exists";
                    agents.Add(new Dictionary<string, string> { ["name"] = w[3], ["type"] = w[4], ["status"] = "Logged Out", ["state"] = "Waiting" });
                    return "+OK";
                case "agent set":
                    agent = agents.Find(a => a["name"] == w[4]);
                    if (agent == null || w[3] == "name" || !AgentColumns.Split('|').Contains(w[3]))
                        return "-ERR Invalid Agent or Key";
                    agent[w[3]] = string.Join(" ", line.Split(' ').Skip(5));
                    return "+OK";
                case "agent del":
                    return agents.Remove(agent) ? "+OK" : "-ERR Invalid Agent";
                case "agent reload":
                    var configured = Load()["agents"].Find(a => a["name"] == w[3]);
                    if (configured == null)
                        return "-ERR Invalid Agent";
                    agents.Remove(agent);
                    agents.Add(configured);
                    return "+OK";
                case "tier list":
                    return Table(TierColumns, tiers);
                case "tier set":
                    var tier = tiers.Find(t => t["queue"] == w[4] && t["agent"] == w[5]);
                    if (tier == null || !"state level position".Split(' ').Contains(w[3]))
                        return "-ERR Invalid Tier or Key";
                    tier[w[3]] = string.Join(" ", line.Split(' ').Skip(6));
                    return "+OK";
                case "tier del":
                    return tiers.RemoveAll(t => t["queue"] == w[3] && t["agent"] == w[4]) > 0 ? "+OK" : "-ERR Invalid Tier";
                case "queue reload":
                    return Load()["queues"].Exists(q => q["name"] == w[3]) ? "+OK" : "-ERR Invalid Queue";
                default:
                    return "-ERR Invalid command";
            }
        }

        private static string Sofia(string[] w)
        {
            var gateways = data["gateways"];
            switch ((w[1], w[2], w[3]))
            {
                case ("xmlstatus", "profile", "internal"):
                    return new XElement("profile", new XElement("registrations", data["registrations"].Select(r => Xml("registration", r)))).ToString();
                case ("xmlstatus", "gateway", _):
                    var gateway = gateways.Find(g => g["name"] == w[3]);
                    return gateway == null ? "Invalid Gateway!" : Xml("gateway", gateway).ToString();
                case ("profile", "internal", "flush_inbound_reg"):
                    var registration = Registration(w[4]);
                    if (registration == null)
                        return "-ERR no such registration";
                    data["registrations"].Remove(registration);
                    Console.WriteLine("sent {0} a NOTIFY to reboot", w[4]);
                    return "+OK";
                case ("profile", "external", "killgw"):
                    return gateways.RemoveAll(g => g["name"] == w[4]) > 0 ? "+OK" : "-ERR Invalid Gateway!";
                case ("profile", "external", "rescan"):
                    data["gateways"] = Load()["gateways"];
                    return "+OK";
                default:
                    return "-ERR Invalid command";
            }
        }

        /// <summary>{name=value,…}&lt;endpoint&gt; &amp;park(): answers at once, or gives -ERR and the hangup cause.</summary>
        private static string Originate(string line)
        {
            var close = line.StartsWith("{") ? line.IndexOf('}') : 0;
            var variables = line.Substring(1, Math.Max(close - 1, 0)).Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Split('=', 2)).ToDictionary(v => v[0], v => v.Length > 1 ? v[1] : "");
            var endpoint = line.Substring(close > 0 ? close + 1 : 0).Split(' ')[0];
            var parts = endpoint.Split('/').Concat(Enumerable.Repeat("", 3)).ToArray();
            var failure = parts[0] switch
            {
                "user" => Registration(parts[1]) == null ? "USER_NOT_REGISTERED" : null,
                "sofia" => parts[1] == "gateway" && data["gateways"].Exists(g => g["name"] == parts[2]) ? null : "INVALID_GATEWAY",
                "loopback" => null,
                _ => "CHAN_NOT_IMPLEMENTED",
            };
            if (failure != null)
                return "-ERR " + failure;
            var uuid = variables.GetValueOrDefault("origination_uuid") ?? Guid.NewGuid().ToString();
            variables["dest"] = endpoint;
            channels[uuid] = variables;
            if (parts[0] == "loopback")
            {
                var other = Guid.NewGuid().ToString();
                variables["other_loopback_leg_uuid"] = other;
                channels[other] = new Dictionary<string, string> { ["dest"] = parts[1], ["other_loopback_leg_uuid"] = uuid };
                if (parts[1].StartsWith("cc_"))
                    Queue(parts[1].Substring(3) + "@" + (parts[2] != "" ? parts[2] : variables.GetValueOrDefault("context")), other);
            }
            Fire("CHANNEL_ANSWER", ChannelHeaders(uuid, "CS_EXECUTE"));
            return "+OK " + uuid;
        }

        /// <summary>The member waits in the queue; an Available agent of its tiers answers after a short ring.</summary>
        private static void Queue(string queue, string member)
        {
            var agent = data["tiers"].Where(t => t["queue"] == queue).Select(t => data["agents"].Find(a => a["name"] == t["agent"]))
                .FirstOrDefault(a => a != null && a.GetValueOrDefault("status", "").StartsWith("Available"));
            Console.WriteLine("queue {0}: {1} waits, {2}", queue, member, agent == null ? "no agent is available" : agent["name"] + " rings");
            if (agent == null)
                return;
            Task.Delay(1000).ContinueWith(_ =>
            {
                lock (channels)
                {
                    if (channels.ContainsKey(member))
                        Fire("CHANNEL_ANSWER", new Dictionary<string, string>
                        {
                            ["Unique-ID"] = Guid.NewGuid().ToString(),
                            ["Channel-State"] = "CS_CONSUME_MEDIA",
                            ["variable_cc_agent"] = agent["name"],
                            ["variable_cc_member_session_uuid"] = member,
                        });
                }
            });
        }

        private static void SendMsg(Stream stream, string uuid, Dictionary<string, string> headers)
        {
            if (!channels.ContainsKey(uuid))
            {
                Reply(stream, "-ERR invalid session id [" + uuid + "]");
                return;
            }
            Reply(stream, "+OK");
            if (headers.GetValueOrDefault("call-command") == "hangup")
            {
                Hangup(uuid, headers.GetValueOrDefault("hangup-cause") ?? "NORMAL_CLEARING");
                return;
            }
            var application = headers.GetValueOrDefault("execute-app-name");
            var argument = headers.GetValueOrDefault("execute-app-arg") ?? "";
            var response = "+OK";
            if (application == "playback")
            {
                var file = Path.IsPathRooted(argument) ? argument : Path.Combine(Path.GetDirectoryName(dataFile), "sounds", argument);
                // No audio is played: a relative name is looked up under a sounds folder next to
                // the data file rather than FreeSWITCH's sound directory, and the result is known
                // at once.
                response = File.Exists(file) ? "FILE PLAYED" : "FILE NOT FOUND";
            }
            else if (application == "record")
            {
                var file = Path.GetFullPath(argument.Split(' ')[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // record writes an empty file at once instead of recording the channel's audio as
                // FreeSWITCH does, and everything after the file name in the argument is ignored.
                File.WriteAllBytes(file, new byte[0]);
            }
            else if (application != "say" && application != "speak")
            {
                // Any other application is refused, whereas FreeSWITCH runs any dialplan
                // application it has loaded.
                response = "-ERR " + application + " is not an application here";
            }
            Console.WriteLine("{0} on {1}: {2} ({3})", application, uuid, argument, response);
            var complete = ChannelHeaders(uuid, "CS_EXECUTE");
            complete["Application"] = application;
            complete["Application-Data"] = argument;
            complete["Application-UUID"] = headers.GetValueOrDefault("event-uuid") ?? "";
            complete["Application-Response"] = response;
            Fire("CHANNEL_EXECUTE_COMPLETE", complete);
        }

        /// <summary>Ends the channel and, for a loopback call, its other leg.</summary>
        private static void Hangup(string uuid, string cause)
        {
            var headers = ChannelHeaders(uuid, "CS_HANGUP");
            if (!channels.Remove(uuid, out var variables))
                return;
            headers["Hangup-Cause"] = cause;
            Fire("CHANNEL_HANGUP", headers);
            if (variables.TryGetValue("other_loopback_leg_uuid", out var other))
                Hangup(other, cause);
        }

        private static Dictionary<string, string> ChannelHeaders(string uuid, string state)
        {
            var headers = new Dictionary<string, string> { ["Unique-ID"] = uuid, ["Channel-State"] = state };
            foreach (var variable in channels.GetValueOrDefault(uuid) ?? new Dictionary<string, string>())
                headers["variable_" + variable.Key] = variable.Value;
            return headers;
        }

        /// <summary>A registration by user@domain, or by the user alone.</summary>
        private static Dictionary<string, string> Registration(string user)
        {
            return data["registrations"].Find(r => r["user"] == user || r["user"].StartsWith(user + "@"));
        }

        private static string Table(string columns, IEnumerable<Dictionary<string, string>> rows)
        {
            var lines = rows.Select(r => string.Join("|", columns.Split('|').Select(c => r.GetValueOrDefault(c, "")))).ToList();
            return lines.Count == 0 ? "+OK" : columns + "\n" + string.Join("\n", lines) + "\n+OK";
        }

        private static string MessageLine(Dictionary<string, string> message)
        {
            return string.Join(":", MessageFields.Split(':').Select(f => message.GetValueOrDefault(f, "")));
        }

        private static XElement Xml(string name, Dictionary<string, string> fields)
        {
            return new XElement(name, fields.Select(f => new XElement(f.Key, f.Value)));
        }
    }
}
