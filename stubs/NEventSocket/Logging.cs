// Stand-in for the NEventSocket package: where the client's own log goes.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NEventSocket.Logging
{
    public static class Logger
    {
        internal static ILogger Log { get; private set; } = NullLogger.Instance;

        public static void Configure(ILoggerFactory factory)
        {
            Log = factory.CreateLogger("NEventSocket");
        }
    }
}
