/*
 * Enumerates the kinds of activity a trace line can be tagged with; TraceLogger.Log writes the
 * member's name, not its number, into each line, after the TraceEventType and before the message.
 */
namespace Peltevel.Dormezo.OBBERIA.EC.Utilities
{
    /// <summary>
    /// Kind of activity a trace line belongs to.
    /// </summary>
    public enum LogType
    {
        Message,
        SubscriptionResponseLog,
        RequestLog,
        ResponseLog,
        ForceCaptureRequestLog,
        ErrorLog,
        StopCaptureRequestLog,
        StopCaptureResponseLog,
        CaptureCompleteResponseLog,
        BERGetSampleRequestReceivedLog,
        BERGetSampleResponseSentLog,
        Startup,
        Shutdown,
        EnrolmentClient,
        Functionality,
        DeviceInitialization,
        Connect,
        ConnectResponse,
        Ping,
        PingResponse,
        DeviceArrival,
        DeviceArrivalResponse,
        DeviceRemoval,
        DeviceRemovalResponse
    }
}
