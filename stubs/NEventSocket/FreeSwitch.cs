// Stand-in for the NEventSocket package: the switch's replies, events, call options and names,
// as src/ uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using NEventSocket.FreeSwitch.Builders;
using NEventSocket.Util;

namespace NEventSocket.FreeSwitch
{
    public enum EventName { Notify, PresenceIn, SendMessage, BackgroundJob, ChannelAnswer, ChannelExecuteComplete, ChannelHangup }

    public enum ChannelState { Execute, ConsumeMedia }

    public enum HangupCause { NormalClearing, CallRejected, UserNotRegistered, ChanNotImplemented, InvalidGateway }

    public enum SayType { NamePhonetic }

    public enum SayMethod { NA }

    /// <summary>The output of an api command; it failed when it starts with -ERR.</summary>
    public class ApiResponse
    {
        public ApiResponse(string body)
        {
            BodyText = body != null && body.EndsWith("\n") ? body.Substring(0, body.Length - 1) : body;
        }

        public string BodyText { get; }

        public bool Success => BodyText == null || !BodyText.StartsWith("-ERR");

        public string ErrorMessage => Success ? null : BodyText.Substring(4).Trim();
    }

    /// <summary>The Reply-Text of any other command; it failed when it starts with -ERR.</summary>
    public class CommandReply
    {
        public CommandReply(string replyText)
        {
            ReplyText = replyText ?? "";
        }

        public string ReplyText { get; }

        public bool Success => !ReplyText.StartsWith("-ERR");

        public string ErrorMessage => Success ? null : ReplyText.Substring(4).Trim();
    }

    /// <summary>An event the switch sent; the channel's fields are empty for events without one.</summary>
    public class ChannelEvent
    {
        private readonly Dictionary<string, string> headers;

        public ChannelEvent(string plain)
        {
            headers = MessageBuilder.Parse(plain.Split('\n').TakeWhile(line => line.Length > 0), Uri.UnescapeDataString);
        }

        public string GetHeader(string name)
        {
            return headers.TryGetValue(name, out var value) ? value : null;
        }

        public EventName? EventName => StringExtensions.Parse<EventName>(GetHeader("Event-Name"));

        public ChannelState? ChannelState => StringExtensions.Parse<ChannelState>(GetHeader("Channel-State"));

        public string UUID => GetHeader("Unique-ID");
    }

    public class OriginateOptions
    {
        public string UUID { get; set; }
        public string CallerIdName { get; set; }
        public string CallerIdNumber { get; set; }
        public int TimeoutSeconds { get; set; }
        public bool IgnoreEarlyMedia { get; set; }
        public bool HangupAfterBridge { get; set; }
        public IDictionary<string, string> ChannelVariables { get; } = new Dictionary<string, string>();

        /// <summary>The {name=value,…} block that originate takes before the endpoint.</summary>
        public override string ToString()
        {
            var variables = new Dictionary<string, object>
            {
                ["origination_uuid"] = UUID,
                ["origination_caller_id_name"] = CallerIdName,
                ["origination_caller_id_number"] = CallerIdNumber,
                ["originate_timeout"] = TimeoutSeconds,
                ["ignore_early_media"] = IgnoreEarlyMedia.ToString().ToLowerInvariant(),
                ["hangup_after_bridge"] = HangupAfterBridge.ToString().ToLowerInvariant(),
            };
            foreach (var variable in ChannelVariables)
                variables[variable.Key] = variable.Value;
            return "{" + string.Join(",", variables.Where(v => v.Value != null).Select(v => v.Key + "=" + v.Value)) + "}";
        }
    }

    public class OriginateResult
    {
        public bool Success { get; set; }
        public HangupCause? HangupCause { get; set; }
        /// <summary>The answer event of the originated channel.</summary>
        public ChannelEvent ChannelData { get; set; }
    }

    /// <summary>How a dialplan application (playback, record, say, …) ended: its Application-Response.</summary>
    public class PlayResult
    {
        public bool Success { get; set; }
        public string ResponseText { get; set; }
    }

    public class SayOptions
    {
        public string Text { get; set; }
        public SayType Type { get; set; }
        public SayMethod Method { get; set; }
    }
}
