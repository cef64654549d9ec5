/*
 * Offers two ways to call an endpoint and voice text to it, each on its own event-socket
 * connection that the using block disposes. Both originate into the park dialplan and return
 * quietly if the call fails. Both strip CR and LF from the text and hang up with CallRejected
 * afterward. CallAndSay uses the Say application with the phonetic name type, and CallAndSpeak
 * runs the speak application with a flite voice string.
 */
using NEventSocket;
using NEventSocket.FreeSwitch;
using NEventSocket.Sockets;
using NLog;
using System;
using System.Threading.Tasks;

namespace NEventSocketTools
{
    public static class CallAndSpeakExt
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();
        public static async Task CallAndSay(this Socket source, string endpoint, string TextToSay)
        {
            try
            {
                using (var socket = await InboundSocket.Connect(source.ActiveIPEndPointString, source.ActiveIPEndPoint.Port, source.Password))
                {
                    await socket.SubscribeEvents();

                    var result = await socket.OriginateOld(endpoint, new OriginateOptions()
                    {
                        CallerIdNumber = "0100000000",
                        CallerIdName = "Lantelin",
                        HangupAfterBridge = false,
                        TimeoutSeconds = 20
                    }, dialplan: "park");
                    // A failed originate returns without logging or throwing.
                    if (!result.Success)
                    {
                        return;
                    }

                    string UUID = result.ChannelData.UUID;
                    var sayOptions = new SayOptions()
                    {
                        Text = TextToSay?.Replace("\r", "").Replace("\n", ""),
                        Type = SayType.NamePhonetic,
                        Method = SayMethod.NA,
                    };
                    await socket.Say(UUID, sayOptions);
                    // Hangup is sent once Say returns, with CallRejected as the cause.
                    await socket.Hangup(UUID, HangupCause.CallRejected);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static async Task CallAndSpeak(this Socket source, string endpoint, string TextToSay)
        {
            try
            {
                using (var socket = await InboundSocket.Connect(source.ActiveIPEndPointString, source.ActiveIPEndPoint.Port, source.Password))
                {
                    await socket.SubscribeEvents();

                    var result = await socket.OriginateOld(endpoint, new OriginateOptions()
                    {
                        CallerIdNumber = "0100000000",
                        CallerIdName = "Lantelin",
                        HangupAfterBridge = false,
                        TimeoutSeconds = 20
                    }, dialplan: "park");
                    if (!result.Success)
                    {
                        return;
                    }

                    string UUID = result.ChannelData.UUID;
                    // The argument is "flite|awb| " followed by the cleaned text, e.g. "flite|awb|
                    // Hello"; a null text leaves only the prefix, since concatenating null adds
                    // nothing.
                    await socket.ExecuteApplication(UUID, "speak", "flite|awb| " + TextToSay?.Replace("\r", "").Replace("\n", ""), false, false);
                    await socket.Hangup(UUID, HangupCause.CallRejected);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
