/*
 * Returns the raw text of a sofia_presence_data status query for one user over a new event-socket
 * connection, or null when the reply has no body. Unlike the XML helpers, connection and API
 * errors are not caught and reach the caller.
 */
using NEventSocket;
using NLog;
using System.Threading.Tasks;

namespace NEventSocketTools
{
    public static class GetUserPresenceExt
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        public static async Task<string> GetUserPresence(this Socket source, string user)
        {

            using (var socket = await InboundSocket.Connect(source.ActiveIPEndPointString, source.ActiveIPEndPoint.Port, source.Password))
            {
                var reply = await socket.SendApi("sofia_presence_data status */"+user?.Replace("\r", "").Replace("\n", ""));
                if (reply.BodyText != null)
                {
                    Log.Trace("ConnectMobile.Freeswitch.GetRegUsers apiResponse.Success: " + reply.Success);
                    return reply.BodyText;
                }
                else
                {
                    Log.Trace("ConnectMobile.Freeswitch.GetUserPresence apiResponse is null");
                }
            }
            return null;
        }
    }
}
