/*
 * Forwards log entries from Microsoft.Extensions.Logging to the static Utilities.Logger, choosing
 * its method by log level. Each message carries a fixed prefix, the event id and the category, and
 * the values of "guid" and "auth" JSON fields are masked. The provider builds one logger per
 * category, and scopes hold no state.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace AlmeLio.SignalR
{
    public class SignalRLogger : ILogger
    {
        private readonly string CategoryName;

        /// <summary>
        /// Text placed in front of every message written by this logger.
        /// </summary>
        private readonly string _logPrefix;

        public SignalRLogger(string categoryName, string logPrefix)
        {
            CategoryName = categoryName;
            _logPrefix = logPrefix;
        }

        public IDisposable BeginScope<TState>(TState state) => new NoopDisposable();

        /// <summary>
        /// Every level except None passes this check, so any other filtering has to happen before
        /// Log is called.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            // The prefix is added even when the formatter is null, so such an entry holds just the
            // prefix and any exception text.
            string message = _logPrefix;
            if (formatter != null)
                message += formatter(state, exception);
            if (exception != null)
                message += Environment.NewLine + exception;

            // Redaction runs after the prefix, formatter output and exception text are joined, so
            // secrets in the exception text are masked too.
            message = $"{eventId.Id} - {CategoryName} - {Redact(message)}";

            // Critical and Error both go to LogError. Trace, Debug and any other value fall
            // through to LogDebug.
            switch (logLevel)
            {
                case LogLevel.Critical:
                case LogLevel.Error:
                    Utilities.Logger.LogError(message, null, false, "Log");
                    break;
                case LogLevel.Warning:
                    Utilities.Logger.LogWarning(message, null, "Unknown");
                    break;
                case LogLevel.Information:
                    Utilities.Logger.LogMessage(message, null, "Log");
                    break;
                default:
                    Utilities.Logger.LogDebug(message, null, "Log");
                    break;
            }
        }

        /// <summary>
        /// Masks the values of JSON-style "guid" and "auth" fields (plain or
        /// escaped quotes) wherever they appear in the message.
        /// </summary>
        private static string Redact(string message)
        {
            // This case-insensitive pre-check skips the regex when neither "guid" nor "auth"
            // appears anywhere in the message.
            if (string.IsNullOrEmpty(message) ||
                message.IndexOf("guid", StringComparison.OrdinalIgnoreCase) < 0 && message.IndexOf("auth", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return message;
            }
            // Groups 1 and 2 keep the key, colon and quotes, so {"auth":"abc"} becomes
            // {"auth":"[redacted]"}.
            return SecretFields.Replace(message, "$1[redacted]$2");
        }

        /// <summary>
        /// The value match stops at the first quote or backslash, so in "ab\"cd" only ab is masked.
        /// </summary>
        private static readonly Regex SecretFields =
            new Regex(@"(\\?""(?:guid|auth)\\?""\s*:\s*\\?"")[^""\\]*(\\?"")",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private class NoopDisposable : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    public class SignalRLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName)
            => new SignalRLogger(categoryName, "Agent SignalR:");

        public void Dispose()
        {
        }
    }
}
