/*
 * Originates an outbound call over its own event-socket connection, parks it and plays an audio
 * file into it. The first overload retries the connection up to three times. It then waits on a
 * TaskCompletionSource that the hangup handler, the play loop or a timeout completes; a false
 * result means the code must hang the call up itself. For endpoints containing "cc_" it plays only
 * after a matching ChannelAnswer event, otherwise it plays at once. The second overload connects
 * once, plays the file a single time after two seconds and hangs up.
 */
using NEventSocket;
using NEventSocket.FreeSwitch;
using NEventSocket.Sockets;
using NLog;
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NEventSocketTools
{
    public static class CallAndPlayFileExt
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("NEventSocketTools");
        /// <summary>
        /// MaxLoop caps the play rounds, DelayBeforePlay is the wait in milliseconds before each
        /// round, OriginateTimeOutSec goes to the originate, and QueueTimeoutSec limits how long
        /// the call may wait for an answer.
        /// </summary>
        public static async Task CallAndPlayFile(this Socket source, string endpoint, string context, string File, int MaxLoop = 10, int DelayBeforePlay = 2000, int OriginateTimeOutSec = 20, int QueueTimeoutSec = 60)
        {
            // These locals are captured by the callbacks below, which set ChannelAnswer and
            // complete tcs from event threads.
            InboundSocket socket = null;
            bool ChannelAnswer;
            TaskCompletionSource<bool> tcs;
            string ccUUID;
            string UUID;
            try
            {
                Log.Trace($"CallAndPlayFile: {endpoint} {context} {File} {MaxLoop}");
                int count = 0;
                // count rises on each failure and the third failure is logged and rethrown:
                // failures at count 0 and 1 retry at once, the next one throws, so three attempts
                // are made with no pause.
                int maxTries = 3;
                while (true)
                {
                    try
                    {
                        socket = await
                            InboundSocket.Connect(source.ActiveIPEndPointString, source.ActiveIPEndPoint.Port, source.Password);
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Trace($"Retry {count} InboundSocket.Connect");
                        if (++count == maxTries)
                        {
                            Log.Error(ex);
                            throw ex;
                        }
                    }
                }
                // The id is generated here and passed in the originate options, so OnHangup, Play
                // and Hangup can all address the channel by it.
                UUID = Guid.NewGuid().ToString();
                ccUUID = "";
                ChannelAnswer = false;
                tcs = new TaskCompletionSource<bool>();
                using CancellationTokenSource src = new CancellationTokenSource(QueueTimeoutSec * 1000);
                src.Token.Register(() =>
                {
                    if (!ChannelAnswer)
                    {
                        tcs.TrySetResult(false);
                    }
                });
                try
                {
                    Log.Trace("InboundSocket Open");
                    // Events are subscribed before originating so hangup and answer events for
                    // this call reach the handlers.
                    await socket.SubscribeEvents();
                    int loop = 0;
                    bool IsHangup = false;
                    var originateOptions = new OriginateOptions
                    {
                        CallerIdNumber = "0100000000",
                        CallerIdName = "Lantelin",
                        HangupAfterBridge = false,
                        TimeoutSeconds = OriginateTimeOutSec,
                        IgnoreEarlyMedia = true,
                        UUID = UUID,
                    };
                    // Both context and domain_name receive the context argument; CAP_UUID carries
                    // the generated id as a channel variable.
                    originateOptions.ChannelVariables.Add("context", context);
                    originateOptions.ChannelVariables.Add("domain_name", context);
                    originateOptions.ChannelVariables.Add("CAP_UUID", UUID);
                    // The "park" dialplan leaves the channel parked so this code can drive it with
                    // Play and Hangup.
                    OriginateResult result = await socket.OriginateOld(endpoint, originateOptions, dialplan: "park");
                    if (!result.Success)
                    {
                        Log.Trace("CallAndPlayFile Originate failed: " + result.HangupCause);
                        // The method returns here without hanging up; the finally block still
                        // disposes the socket.
                        tcs.TrySetResult(true);
                        return;
                    }
                    // Sets IsHangup, which stops both play loops, and completes tcs with true so
                    // no further Hangup is sent.
                    socket.OnHangup(UUID, e =>
                    {
                        Log.Trace("OnHangup Return");
                        IsHangup = true;
                        tcs.TrySetResult(true);
                    });
                    if (endpoint.Contains("cc_"))
                    {
                        // The loopback leg id from the originate result is the key; the answer
                        // handler only acts on events whose variable_cc_member_session_uuid equals
                        // it.
                        ccUUID = result.ChannelData.GetHeader("variable_other_loopback_leg_uuid");
                        socket.ChannelEvents.Where(e => e.EventName == EventName.ChannelAnswer &&
                            e.ChannelState == ChannelState.ConsumeMedia)
                            .Subscribe(async y =>
                            {
                                if (y.GetHeader("variable_cc_member_session_uuid") == ccUUID)
                                {
                                    ChannelAnswer = true;
                                    // The do-while always runs once, even when MaxLoop is 0 or
                                    // less; IsHangup is checked again after the delay so a hangup
                                    // during the wait skips the play.
                                    do
                                    {
                                        if (!IsHangup)
                                        {
                                            Log.Trace($"DelayBeforePlay: {DelayBeforePlay}ms");
                                            await Task.Delay(DelayBeforePlay);
                                            if (IsHangup)
                                                break;
                                            Log.Trace("Play: " + File);
                                            var response = await socket.Play(UUID, File);
                                            Log.Trace($"Played:  Success={response.Success}, ResponseText={response.ResponseText}");
                                        }
                                        Log.Trace($"Loop:{loop}, IsHangup: " + IsHangup);
                                        loop++;
                                    }
                                    while (loop < MaxLoop && !IsHangup);
                                    // false means playing ended while the call was still up, so
                                    // the awaiting code hangs it up.
                                    tcs.TrySetResult(false);
                                }
                            });
                    }
                    else
                    {
                        // Setting ChannelAnswer at once disarms the timeout callback; this loop
                        // runs inline before tcs is awaited, e.g. MaxLoop 10 gives ten
                        // delay-and-play rounds.
                        ChannelAnswer = true;
                        do
                        {
                            if (!IsHangup)
                                await Task.Delay(DelayBeforePlay);
                            if (!IsHangup)
                                await socket.Play(UUID, File);
                            loop++;
                        }
                        while (loop < MaxLoop && !IsHangup);
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    // On failure the call is hung up and tcs is faulted, so the await below
                    // rethrows into the outer catch.
                    Log.Error(ex,"CallAndPlay");
                    await socket.Hangup(UUID);
                    tcs.TrySetException(ex);
                }
                // true (hangup seen) leaves the call alone; false (timeout or playing done) sends
                // Hangup.
                if (!await tcs.Task)
                {
                    await socket.Hangup(UUID);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CallAndPlay");
                throw ex;
            }finally
            {
                // socket stays null when every connection attempt failed, hence the
                // null-conditional call.
                socket?.Dispose();
            }
            return;
        }
        /// <summary>
        /// Uses a fixed 300-second originate timeout and fixed context and domain_name values,
        /// plays once on the UUID reported by the originate result, and returns without throwing
        /// when the originate fails.
        /// </summary>
        public static async Task CallAndPlayFile(this Socket source, string endpoint, string File)
        {
            try
            {
                using (var socket = await InboundSocket.Connect(source.ActiveIPEndPointString, source.ActiveIPEndPoint.Port, source.Password))
                {
                    await socket.SubscribeEvents();
                    var originateOptions = new OriginateOptions
                    {
                        CallerIdNumber = "0100000000",
                        CallerIdName = "Lantelin",
                        HangupAfterBridge = false,
                        TimeoutSeconds = 300
                    };
                    originateOptions.ChannelVariables.Add("context", "lantelin.se");
                    originateOptions.ChannelVariables.Add("domain_name", "lantelin.se");
                    var result = await socket.OriginateOld(endpoint, originateOptions, dialplan: "park");
                    if (!result.Success)
                    {
                        Log.Info("CallAndPlayFile Originate failed: " + result.HangupCause);
                        return;
                    }
                    string UUID = result.ChannelData.UUID;
                    await Task.Delay(2000);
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
