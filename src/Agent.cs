/*
 * Turns the pipe-delimited text body of an API response into a list of Agent records, one per data
 * row. The body is split into lines and each line into columns. The first line is skipped as a
 * header and a trailing "+OK" line is left out. When a domain is given, only rows whose first
 * column ends with "@" plus that domain are kept. Any exception during parsing yields an empty
 * list instead of a partial one.
 */
using NEventSocket.FreeSwitch;
using System;
using System.Collections.Generic;

namespace NEventSocketTools
{
    public static class ApiResponseToAgentList
    {
        public static List<Agent> ConvertToAgentList(this ApiResponse response, string domainFilter = "")
        {
            try
            {
                List<string[]> table = new List<string[]>();
                // Splitting on all three line-break forms accepts CRLF, CR or LF bodies; empty
                // entries are kept so line positions match the body.
                string[] BodyList = response.BodyText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                int Rows = BodyList.Length;
                // Example: "hdr\nrowA\nrowB\n+OK" splits into 4 lines, so Rows becomes 3 and only
                // rowA and rowB are read.
                if (BodyList[BodyList.Length-1] == "+OK")
                {
                    Rows = BodyList.Length - 1;
                }
                // Every line is split, header and "+OK" included, so table indices equal BodyList
                // indices and the loop below can address rows by position.
                foreach (var row in BodyList)
                {
                    table.Add(row.Split('|'));
                }
                List<Agent> result = new List<Agent>();
                // Starting at 1 skips the header line.
                for (int rowCount = 1; rowCount < Rows; rowCount++)
                {
                    if (String.IsNullOrEmpty(domainFilter) || table[rowCount][0].EndsWith("@" + domainFilter))
                    {
                        // Column positions are fixed: 0 name, 1 system, 5 status, 6 state, 7 to 11
                        // limits and delays, 12 to 15 timestamps, 16 to 19 counters; a row with
                        // fewer than 20 columns throws, and the catch then returns an empty list
                        // for the whole response.
                        Agent a = new Agent
                        {
                            Name = table[rowCount][0],
                            System = table[rowCount][1],
                            State = table[rowCount][6],
                            Status = table[rowCount][5],
                            MaxNoAnswer = table[rowCount][7],
                            WrapUpTime = table[rowCount][8],
                            RejectDelayTime = table[rowCount][9],
                            BusyDelayTime = table[rowCount][10],
                            NoAnswerDelayTime = table[rowCount][11],
                            NoAnswerCount = table[rowCount][16],
                            CallsAnswered = table[rowCount][17],
                            TalkTime = table[rowCount][18],
                            ReadyTime = table[rowCount][19],
                            LastBridgeStart = table[rowCount][12],
                            LastBridgeEnd = table[rowCount][13],
                            LastOfferedCall = table[rowCount][14],
                            LastStatusChange = table[rowCount][15],
                        };
                        result.Add(a);
                    }
                }
                return result;
            }
            catch
            {

            }
            // Reached only when parsing threw, so callers get an empty list rather than the rows
            // parsed so far.
            return new List<Agent>();
        }
    }
    /// <summary>
    /// Every value is the raw column text; nothing is converted to a number or date.
    /// </summary>
    public class Agent
    {
        public string Name { get; set; }
        public string System { get; set; }
        public string State { get; set; }
        public string Status { get; set; }
        public string MaxNoAnswer { get; set; }
        public string WrapUpTime { get; set; }
        public string RejectDelayTime { get; set; }
        public string BusyDelayTime { get; set; }
        public string NoAnswerDelayTime { get; set; }
        public string NoAnswerCount { get; set; }
        public string CallsAnswered { get; set; }
        public string TalkTime { get; set; }
        public string ReadyTime { get; set; }
        public string LastBridgeStart { get; set; }
        public string LastBridgeEnd { get; set; }
        public string LastOfferedCall { get; set; }
        public string LastStatusChange { get; set; }
    }
}
