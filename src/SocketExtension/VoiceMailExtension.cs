/*
 * Adds voicemail deletion to Socket as an extension method that opens its own connection from the
 * socket's host, port and password, sends vm_delete and logs the outcome.
 */
using NEventSocket;
using NEventSocket.FreeSwitch;
using System;
using System.Threading.Tasks;

namespace NEventSocketTools.SocketExtension
{
    public static class VoiceMailExtension
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("NEventSocketTools");

        /// <summary>
        /// A carriage return or line feed in a value throws ArgumentException; null passes through
        /// unchanged.
        /// </summary>
        private static string CommandArgument(string value)
        {
            if (value != null && (value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0))
                throw new ArgumentException("Line breaks are not allowed in command arguments.");
            return value;
        }

        /// <summary>
        /// Deletes one message, given by its uuid, for the user-and-domain string. The response is
        /// logged as trace on success or as error otherwise, and returned either way; connect or
        /// send exceptions reach the caller.
        /// </summary>
        public static async Task<ApiResponse> RemoveVoiceMail(this Socket socketBase, string UserWithDomain, string message_uuid)
        {
            ApiResponse apiResponse;
            using (var socket = await InboundSocket.Connect(socketBase.ActiveIPEndPointString, socketBase.ActiveIPEndPoint.Port, socketBase.Password))
            {
                apiResponse = await socket.SendApi($"vm_delete {CommandArgument(UserWithDomain)} {CommandArgument(message_uuid)}").ConfigureAwait(false);

                if (apiResponse.Success)
                {
                    Log.Trace("DeleteMessage response: " + apiResponse.BodyText);
                }
                else
                {
                    Log.Error("DeleteMessage response: " + apiResponse.ErrorMessage);
                }
            }
            return apiResponse;
        }
    }
}
