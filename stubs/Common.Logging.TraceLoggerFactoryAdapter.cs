// Replacement of Common.Logging.Simple.TraceLoggerFactoryAdapter, which the .NET build of the
// Common.Logging package lacks: its loggers write every level to System.Diagnostics.Trace.
using System;
using System.Text;

namespace Common.Logging.Simple
{
    public class TraceLoggerFactoryAdapter : AbstractSimpleLoggerFactoryAdapter
    {
        public TraceLoggerFactoryAdapter()
            : base(LogLevel.All, true, true, true, null)
        {
        }

        protected override ILog CreateLogger(string name, LogLevel level, bool showLevel, bool showDateTime, bool showLogName, string dateTimeFormat)
        {
            return new TraceLogger(name, level, showLevel, showDateTime, showLogName, dateTimeFormat);
        }

        class TraceLogger : AbstractSimpleLogger
        {
            public TraceLogger(string name, LogLevel level, bool showLevel, bool showDateTime, bool showLogName, string dateTimeFormat)
                : base(name, level, showLevel, showDateTime, showLogName, dateTimeFormat)
            {
            }

            protected override void WriteInternal(LogLevel level, object message, Exception exception)
            {
                StringBuilder text = new StringBuilder();
                FormatOutput(text, level, message, exception);
                System.Diagnostics.Trace.WriteLine(text.ToString());
            }
        }
    }
}
