// Stand-in for the application framework's logging (MFiles.VAF.Configuration.Logging): a logger
// that hands each message on to NLog under the name of the class that asked for it.
using System;
using System.Linq;

namespace MFiles.VAF.Configuration.Logging
{
    public enum LogLevel { Trace, Debug, Info, Warn, Error, Fatal }

    public interface ILoggingContext : IDisposable { }

    public interface ILogger
    {
        void Trace(params FormattableString[] messages);
        void Trace(Exception exception, params FormattableString[] messages);
        void Debug(params FormattableString[] messages);
        void Debug(Exception exception, params FormattableString[] messages);
        void Info(params FormattableString[] messages);
        void Info(Exception exception, params FormattableString[] messages);
        void Warn(params FormattableString[] messages);
        void Warn(Exception exception, params FormattableString[] messages);
        void Error(params FormattableString[] messages);
        void Error(Exception exception, params FormattableString[] messages);
        void Fatal(params FormattableString[] messages);
        void Fatal(Exception exception, params FormattableString[] messages);
        void Log(LogLevel level, params FormattableString[] messages);
        void Log(Exception exception, LogLevel level, params FormattableString[] messages);
        ILoggingContext BeginLoggingContext(params FormattableString[] context);
        ILoggingContext BeginLoggingContext(ILoggingContext parentContext, params FormattableString[] context);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type) => new NLogLogger(NLog.LogManager.GetLogger(type.FullName));

        private sealed class Scope : ILoggingContext
        {
            private readonly IDisposable inner;
            public Scope(IDisposable inner) { this.inner = inner; }
            public void Dispose() => inner?.Dispose();
        }

        private sealed class NLogLogger : ILogger
        {
            private readonly NLog.Logger logger;
            public NLogLogger(NLog.Logger logger) { this.logger = logger; }

            private static string Text(FormattableString[] messages) => string.Concat(messages.Where(m => m != null).Select(m => m.ToString()));

            public void Log(LogLevel level, params FormattableString[] messages) => Log(null, level, messages);
            public void Log(Exception exception, LogLevel level, params FormattableString[] messages) =>
                logger.Log(NLog.LogLevel.FromOrdinal((int)level), exception, Text(messages));

            public void Trace(params FormattableString[] messages) => Log(LogLevel.Trace, messages);
            public void Trace(Exception exception, params FormattableString[] messages) => Log(exception, LogLevel.Trace, messages);
            public void Debug(params FormattableString[] messages) => Log(LogLevel.Debug, messages);
            public void Debug(Exception exception, params FormattableString[] messages) => Log(exception, LogLevel.Debug, messages);
            public void Info(params FormattableString[] messages) => Log(LogLevel.Info, messages);
            public void Info(Exception exception, params FormattableString[] messages) => Log(exception, LogLevel.Info, messages);
            public void Warn(params FormattableString[] messages) => Log(LogLevel.Warn, messages);
            public void Warn(Exception exception, params FormattableString[] messages) => Log(exception, LogLevel.Warn, messages);
            public void Error(params FormattableString[] messages) => Log(LogLevel.Error, messages);
            public void Error(Exception exception, params FormattableString[] messages) => Log(exception, LogLevel.Error, messages);
            public void Fatal(params FormattableString[] messages) => Log(LogLevel.Fatal, messages);
            public void Fatal(Exception exception, params FormattableString[] messages) => Log(exception, LogLevel.Fatal, messages);

            public ILoggingContext BeginLoggingContext(params FormattableString[] context) =>
                new Scope(NLog.ScopeContext.PushNestedState(Text(context)));
            /// <summary>
            /// The parentContext argument is ignored in this stub, so the new context is pushed
            /// onto whatever NLog scope is current rather than nested under the given parent as the
            /// framework's logger does.
            /// </summary>
            public ILoggingContext BeginLoggingContext(ILoggingContext parentContext, params FormattableString[] context) =>
                BeginLoggingContext(context);
        }
    }
}
