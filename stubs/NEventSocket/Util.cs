// Stand-in for the NEventSocket package: string helpers and the wire spelling of its enums
// (PresenceIn is PRESENCE_IN, ChannelState.ConsumeMedia is CS_CONSUME_MEDIA).
using System;
using System.Linq;

namespace NEventSocket.Util
{
    public static class StringExtensions
    {
        public static string Fmt(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        internal static string Wire(this Enum value)
        {
            var words = string.Concat(value.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + c : c.ToString()));
            return (value is FreeSwitch.ChannelState ? "CS_" : "") + words.ToUpperInvariant();
        }

        internal static T? Parse<T>(string text) where T : struct, Enum
        {
            return Enum.GetValues<T>().Where(v => v.Wire() == text).Cast<T?>().FirstOrDefault();
        }
    }
}
