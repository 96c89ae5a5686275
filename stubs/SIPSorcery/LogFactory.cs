// Stand-in for the SIPSorcery package (not served here): a plain stand-in, no SIP/WebRTC stack.
// Holds the logger factory the program hands to the WebRTC side at start-up.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery
{
    public static class LogFactory
    {
        private static ILoggerFactory _factory = NullLoggerFactory.Instance;

        /// <summary>The factory set last; a factory that logs nothing until Set is called.</summary>
        public static ILoggerFactory Instance => _factory;

        public static void Set(ILoggerFactory loggerFactory)
        {
            _factory = loggerFactory ?? NullLoggerFactory.Instance;
        }
    }
}
