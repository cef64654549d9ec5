/*
 * Parses colon-delimited API response text into VoicemailMsgs records. Unlike the agent and tier
 * parsers, there is no header line: every line before a trailing "+OK" is a message row. The
 * domain filter is an exact match on the domain column. Columns 0, 1 and 9 are converted to int,
 * and any exception returns an empty list.
 */
using NEventSocket.FreeSwitch;
using System;
using System.Collections.Generic;

namespace NEventSocketTools
{
    public static class ApiResponseToVMList
    {
        public static List<VoicemailMsgs> ConvertToVMList(this ApiResponse response, string domainFilter = "")
        {
            try
            {
                List<string[]> table = new List<string[]>();
                string[] BodyList = response.BodyText.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                int Rows = BodyList.Length;
                if (BodyList[BodyList.Length-1] == "+OK")
                {
                    Rows = BodyList.Length - 1;
                }
                foreach (var row in BodyList)
                {
                    // Each row needs at least ten colon-separated fields: created, read, user,
                    // domain, folder, path, uuid, caller name, caller number, length.
                    table.Add(row.Split(':'));
                }
                List<VoicemailMsgs> result = new List<VoicemailMsgs>();
                // Starts at 0 because the first line is already data.
                for ( int rowCount=0; rowCount < Rows; rowCount++ )
                {
                    // Exact match on column 3, e.g. filter "x.org" keeps domain "x.org" but not
                    // "sub.x.org".
                    if (String.IsNullOrEmpty(domainFilter) || table[rowCount][3] == domainFilter)
                    {
                        VoicemailMsgs a = new VoicemailMsgs
                        {
                            created_epoch = Convert.ToInt32(table[rowCount][0]),
                            read_epoch = Convert.ToInt32(table[rowCount][1]),
                            username = table[rowCount][2],
                            domain = table[rowCount][3],
                            in_folder = table[rowCount][4],
                            file_path = table[rowCount][5],
                            uuid = table[rowCount][6],
                            cid_name = table[rowCount][7],
                            cid_number = table[rowCount][8],
                            message_len = Convert.ToInt32(table[rowCount][9]),
                        };
                        result.Add(a);
                    }
                }
                return result;
            }
            catch
            {

            }
            return new List<VoicemailMsgs>();
        }
    }
    /// <summary>
    /// flags, read_flags and forwarded_by are never set by the parser above and stay null.
    /// </summary>
    public class VoicemailMsgs
    {
        public int created_epoch { get; set; }
        public int read_epoch { get; set; }
        public string username { get; set; }
        public string domain { get; set; }
        public string uuid { get; set; }
        public string cid_name { get; set; }
        public string cid_number { get; set; }
        public string in_folder { get; set; }
        public string file_path { get; set; }
        public int message_len { get; set; }
        public string flags { get; set; }
        public string read_flags { get; set; }
        public string forwarded_by { get; set; }
    }
}
