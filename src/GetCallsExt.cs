/*
 * Fetches all current calls as XML with "show detailed_calls as xml" on a fresh event-socket
 * connection and parses the body. On any exception the message is logged, and a document with one
 * ERROR element holding the full exception text is returned.
 */
using NEventSocket;
using NLog;
using System;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace NEventSocketTools
{
    public static class GetCallsExt
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        public static async Task<XDocument> GetCallsXml(this Socket source)
        {
            try
            {
                using (var socket = await InboundSocket.Connect(source.ActiveIPEndPointString, source.ActiveIPEndPoint.Port, source.Password))
                {
                    var response = await socket.SendApi("show detailed_calls as xml");
                    return XDocument.Parse(response.BodyText);
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return new XDocument(new XElement("ERROR", ex.ToString()));
            }
        }
    }
}
