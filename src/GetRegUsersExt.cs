/*
 * Synchronously returns the registrations of the "internal" sofia profile as an XML document. The
 * async connect-and-query runs on a task that the caller's thread blocks on with Wait. A null body
 * leaves the empty document. Any failure, which Wait wraps in an AggregateException, becomes an
 * ERROR document.
 */
using NEventSocket;
using NLog;
using System;
using System.Xml.Linq;

namespace NEventSocketTools
{
    public static class GetRegUsersExt
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        public static XDocument GetRegUsers(this Socket source)
        {
            XDocument content;
            try
            {
                // content starts as an empty document, so a null reply body still returns a
                // document, only one without a root element.
                content = new XDocument();
                System.Threading.Tasks.Task.Run(async () => {
                    Log.Trace("ConnectMobile.Freeswitch.GetRegUsers");
                    using (var socket = await InboundSocket.Connect(source.ActiveIPEndPointString, source.ActiveIPEndPoint.Port, source.Password))
                    {
                        Log.Trace("ConnectMobile.Freeswitch.GetRegUsers Socket connected!");
                        var reply = await socket.SendApi("sofia xmlstatus profile internal reg");
                        Log.Trace("ConnectMobile.Freeswitch.GetRegUsers SendApi returned!");
                        if (reply.BodyText != null)
                        {
                            Log.Trace("ConnectMobile.Freeswitch.GetRegUsers reply.Success: " + reply.Success);
                            content = XDocument.Parse(reply.BodyText);
                        }
                        else
                        {
                            Log.Trace("ConnectMobile.Freeswitch.GetRegUsers apiResponse is null");
                        }
                    }
                }).Wait();
                return content;
            }
            catch (Exception ex)
            {
                return new XDocument(new XElement("ERROR", ex.ToString()));
            }
        }
    }


}
