// Stand-in for the NEventSocket package: the event socket's framing (header lines, an empty line,
// then Content-Length bytes of body), shared by this client and stubs/FreeSwitchStandIn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace NEventSocket.FreeSwitch.Builders
{
    public static class MessageBuilder
    {
        /// <summary>Header lines, each after a line break, for a command's first line.</summary>
        public static string Headers(IEnumerable<KeyValuePair<string, string>> headers)
        {
            return string.Concat((headers ?? new Dictionary<string, string>()).Select(h => $"\n{h.Key}: {h.Value}"));
        }

        /// <summary>The "Name: value" lines as a dictionary whose names match without regard to case.</summary>
        public static Dictionary<string, string> Parse(IEnumerable<string> lines, Func<string, string> decode = null)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines)
            {
                var colon = line.IndexOf(": ", StringComparison.Ordinal);
                if (colon > 0)
                    headers[line.Substring(0, colon)] = (decode ?? (v => v))(line.Substring(colon + 2));
            }
            return headers;
        }

        /// <summary>
        /// Reads one message: its lines up to an empty line (empty lines before it are skipped), then
        /// the body its content-length header gives. Lines is null at the end of the stream.
        /// </summary>
        public static async Task<(List<string> Lines, string Body)> Read(Stream stream)
        {
            var lines = new List<string>();
            var line = new List<byte>();
            var one = new byte[1];
            while (true)
            {
                if (await stream.ReadAsync(one, 0, 1) == 0)
                    return (null, null);
                if (one[0] != '\n')
                {
                    line.Add(one[0]);
                    continue;
                }
                var text = Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                line.Clear();
                if (text.Length > 0)
                    lines.Add(text);
                else if (lines.Count > 0)
                    break;
            }
            if (!Parse(lines).TryGetValue("Content-Length", out var length))
                return (lines, null);
            var body = new byte[int.Parse(length)];
            await stream.ReadExactlyAsync(body);
            return (lines, Encoding.UTF8.GetString(body));
        }
    }
}
