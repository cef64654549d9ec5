/*
 * Parses pipe-delimited API response text into Tier records of queue, agent, state, level and
 * position. The first line is skipped as a header, and a trailing "+OK" line is left out. A
 * non-empty domainFilter keeps only rows whose first column ends with "@" plus the filter. Any
 * exception, such as a row with fewer than five columns, returns an empty list.
 */
using NEventSocket.FreeSwitch;
using System;
using System.Collections.Generic;
namespace NEventSocketTools
{
    public static class ApiResponseToTierList
    {
        public static List<Tier> ConvertToTierList(this ApiResponse response, string domainFilter = "")
        {
            try
            {
                List<string[]> table = new List<string[]>();
                string[] BodyList = response.BodyText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                int Rows = BodyList.Length;
                // Example "h\nq1|a1|s|1|1\n+OK": three lines, Rows becomes 2, so only the row at
                // index 1 is read.
                if (BodyList[BodyList.Length-1] == "+OK")
                {
                    Rows = BodyList.Length - 1;
                }
                foreach (var row in BodyList)
                {
                    table.Add(row.Split('|'));
                }
                List<Tier> result = new List<Tier>();
                for (int rowCount = 1; rowCount < Rows; rowCount++)
                {
                    // The filter is tested against the queue column, not the agent column.
                    if (String.IsNullOrEmpty(domainFilter) || table[rowCount][0].EndsWith("@" + domainFilter))
                    {
                        Tier a = new Tier
                        {
                            Queue = table[rowCount][0],
                            Agent = table[rowCount][1],
                            State = table[rowCount][2],
                            Level = table[rowCount][3],
                            Position = table[rowCount][4],
                        };
                        result.Add(a);
                    }
                }
                return result;
            }
            catch
            {

            }
            return new List<Tier>();
        }
    }
    /// <summary>
    /// All five columns are kept as raw strings, including the numeric-looking Level and Position.
    /// </summary>
    public class Tier
    {
        public string Queue { get; set; }
        public string Agent { get; set; }
        public string State { get; set; }
        public string Level { get; set; }
        public string Position { get; set; }
    }
}
