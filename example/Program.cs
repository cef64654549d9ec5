// A caller of the library: give it the switch's address (127.0.0.1 for stubs/FreeSwitchStandIn).
using System;
using NEventSocketTools;

// The first command-line argument, if given, is the switch's address; with none the caller uses
// the loopback address.
var socket = new Socket(args.Length > 0 ? args[0] : "127.0.0.1");
await socket.SocketTest();
Console.WriteLine("Connected to " + socket.ActiveIPEndPoint);

// Agents and tiers come back as raw replies and are turned into typed lists before anything is
// printed.
foreach (var agent in (await socket.GetCallcenterAgents()).ConvertToAgentList())
    Console.WriteLine($"agent {agent.Name}: {agent.Status}, {agent.State}");
foreach (var tier in (await socket.GetCallcenterTiers()).ConvertToTierList())
    Console.WriteLine($"tier {tier.Queue} -> {tier.Agent}: {tier.State}, level {tier.Level}, position {tier.Position}");

// GetRegUsers is not awaited and gives XML; the text of each user element is the name passed to
// GetUserPresence, one awaited query per user.
foreach (var user in socket.GetRegUsers().Descendants("user"))
    Console.WriteLine($"registered {user.Value}: {await socket.GetUserPresence(user.Value)}");

await socket.CallAndPlayFile("loopback/1000", "example.com", "voicemail/vm-saved.wav", MaxLoop: 2, DelayBeforePlay: 500);
Console.WriteLine("Called loopback/1000, played voicemail/vm-saved.wav twice and hung up");
