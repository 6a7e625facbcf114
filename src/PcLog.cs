/*
 * Wraps each logger obtained through PcLog.GetLogger. Every Error or Fatal entry, and every Log
 * call at those levels, is first written by the inner VAF logger and then reported through
 * StatusReporter.NotifyErrorLogged. Trace, Debug, Info, Warn and the logging-context calls pass
 * straight through. Because flagging follows the write, a failure while flagging cannot lose the
 * entry.
 */
using System;
using MFiles.VAF.Configuration.Logging;

namespace ConsultingPropertyCalculator
{
    public static class PcLog
    {
        public static ILogger GetLogger(Type type) =>
            new StatusFlaggingLogger(LogManager.GetLogger(type));
    }

    internal sealed class StatusFlaggingLogger : ILogger
    {
        private readonly ILogger _inner;
        /// <summary>
        /// Per-thread guard: if the notification itself logs an error through one of these wrappers
        /// on the same thread, Flag returns at once instead of recursing. Other threads keep their
        /// own flag.
        /// </summary>
        [ThreadStatic] private static bool _reentrant;

        public StatusFlaggingLogger(ILogger inner)
        {
            _inner = inner;
        }

        private static void Flag()
        {
            if (_reentrant) return;
            _reentrant = true;
            // Any exception from the notification is swallowed, so the caller of Error or Fatal
            // never sees it. The finally block clears the guard even then, so the next error on
            // this thread is flagged again.
            try
            {
                StatusReporter.NotifyErrorLogged();
            }
            catch
            {
                /* flagging must never break logging */
            }
            finally
            {
                _reentrant = false;
            }
        }

        public void Trace(params FormattableString[] messages) => _inner.Trace(messages);

        public void Trace(Exception exception, params FormattableString[] messages) =>
            _inner.Trace(exception, messages);

        public void Debug(params FormattableString[] messages) => _inner.Debug(messages);

        public void Debug(Exception exception, params FormattableString[] messages) =>
            _inner.Debug(exception, messages);

        public void Info(params FormattableString[] messages) => _inner.Info(messages);

        public void Info(Exception exception, params FormattableString[] messages) =>
            _inner.Info(exception, messages);

        public void Warn(params FormattableString[] messages) => _inner.Warn(messages);

        public void Warn(Exception exception, params FormattableString[] messages) =>
            _inner.Warn(exception, messages);

        public void Error(params FormattableString[] messages)
        {
            _inner.Error(messages);
            Flag();
        }

        public void Error(Exception exception, params FormattableString[] messages)
        {
            _inner.Error(exception, messages);
            Flag();
        }

        public void Fatal(params FormattableString[] messages)
        {
            _inner.Fatal(messages);
            Flag();
        }

        public void Fatal(Exception exception, params FormattableString[] messages)
        {
            _inner.Fatal(exception, messages);
            Flag();
        }

        public void Log(LogLevel level, params FormattableString[] messages)
        {
            _inner.Log(level, messages);
            // Only the Error and Fatal levels flag, matching the dedicated Error and Fatal
            // methods.
            if (level == LogLevel.Error || level == LogLevel.Fatal) Flag();
        }

        public void Log(Exception exception, LogLevel level, params FormattableString[] messages)
        {
            _inner.Log(exception, level, messages);
            if (level == LogLevel.Error || level == LogLevel.Fatal) Flag();
        }

        public ILoggingContext BeginLoggingContext(params FormattableString[] context) =>
            _inner.BeginLoggingContext(context);

        public ILoggingContext BeginLoggingContext(ILoggingContext parentContext, params FormattableString[] context) =>
            _inner.BeginLoggingContext(parentContext, context);
    }
}
