using Microsoft.Extensions.Logging;
using System;

namespace AlmeLio.Server.WebRTC
{
    /// <summary>
    /// Holds a global ILoggerFactory and forwards its log messages
    /// through <see cref="OnLogMessage"/>.
    /// </summary>
    public static class LoggerService
    {
        private static ILoggerFactory? _factory;
        public static event Action<LogLevel, string>? OnLogMessage;

        /// <summary>
        /// Sets the logger factory and adds a provider that raises
        /// <see cref="OnLogMessage"/> for every logged message.
        /// </summary>
        public static void Set(
            ILoggerFactory factory)
        {
            _factory = factory;

            // Each call to Set adds another provider to the given factory, so calling it twice on
            // one factory raises OnLogMessage twice per message.
            _factory.AddProvider(new CallbackLoggerProvider((level, msg) =>
            {
                // The event is read when a message is logged, not when Set runs, so listeners
                // added after Set still receive messages.
                OnLogMessage?.Invoke(level, msg);
            }));
        }
    }
    public class CallbackLoggerProvider : ILoggerProvider
    {
        private readonly Action<LogLevel, string> _callback;
        public CallbackLoggerProvider(Action<LogLevel, string> callback)
        {
            _callback = callback;
        }

        /// <summary>
        /// The category name is dropped; every logger from this provider reports only the level and
        /// the formatted text.
        /// </summary>
        public ILogger CreateLogger(string categoryName)
        {
            return new CallbackLogger(_callback);
        }

        public void Dispose() { }
    }

    public class CallbackLogger : ILogger
    {
        private readonly Action<LogLevel, string> _callback;
        public CallbackLogger(Action<LogLevel, string> callback)
        {
            _callback = callback;
        }

        public IDisposable BeginScope<TState>(TState state) => null;
        /// <summary>
        /// Every level is enabled, so filtering by level is left to the listeners of OnLogMessage.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Standard formatters leave the exception out, so its text is appended.
            _callback(logLevel, formatter(state, exception) + (exception != null ? Environment.NewLine + exception : ""));
        }
    }
}
