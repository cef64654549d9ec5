/*
 * Queries one sofia gateway's status as XML over a new event-socket connection and parses the
 * reply. Any failure, including a body that is not XML, returns a document whose single ERROR
 * element holds the exception text.
 */
using System;
using NEventSocket;
using NLog;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace NEventSocketTools
{
    public static class GatewayStatusExt
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        public static async Task<XDocument> GatewayStatus(this Socket source, string gateway)
        {
            try
            {
                using (var socket = await InboundSocket.Connect(source.ActiveIPEndPointString, source.ActiveIPEndPoint.Port, source.Password))
                {
                    // CR and LF are stripped from the gateway name so the command stays on one
                    // line.
                    var response = await socket.SendApi("sofia xmlstatus gateway " + gateway?.Replace("\r", "").Replace("\n", ""));
                    return XDocument.Parse(response.BodyText);
                }

            }
            catch (Exception ex)
            {
                return new XDocument(new XElement("ERROR", ex.ToString()));
            }
        }
    }
}
