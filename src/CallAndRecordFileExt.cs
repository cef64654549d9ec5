/*
 * Calls an endpoint over a new event-socket connection and plays a prompt. It then records the
 * callee into File, plays a confirmation and the recording itself, and hangs up. An originate
 * failure is logged and the method returns quietly; other exceptions reach the caller.
 */
using NEventSocket;
using NEventSocket.FreeSwitch;
using NEventSocket.Sockets;
using NLog;
using System;
using System.Threading.Tasks;

namespace NEventSocketTools
{
    public static class CallAndRecordFileExt
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();
        public static async Task CallAndRecordFile(this Socket source, string endpoint, string File)
        {
            try
            {
                using (var socket = await InboundSocket.Connect(source.ActiveIPEndPointString, source.ActiveIPEndPoint.Port, source.Password))
                {
                    await socket.SubscribeEvents();

                    var result = await socket.OriginateOld(endpoint, new OriginateOptions()
                    {
                        CallerIdNumber = "",
                        CallerIdName = "Lantelin Cloud",
                        HangupAfterBridge = false,
                        TimeoutSeconds = 20
                    }, dialplan: "park");
                    if (!result.Success)
                    {
                        Log.Info("CallAndPlayFile Originate failed: " + result.HangupCause);
                        return;
                    }

                    string UUID = result.ChannelData.UUID;
                    // Every step runs in sequence on the parked channel named by the originate
                    // result.
                    await socket.Play(UUID, "voicemail/vm-record_message.wav");

                    // The argument string is the file path followed by " 20 100", e.g. "/tmp/m.wav
                    // 20 100"; the same path is played back two steps later.
                    await socket.ExecuteApplication(UUID, "record", File + " 20 100", false, false);
                    await socket.Play(UUID, "voicemail/vm-saved.wav");
                    await socket.Play(UUID, File);
                    await socket.Hangup(UUID);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
