using Common.Logging;

namespace SelraNia.Common.Logging
{
    /// <summary>
    /// The SelraNia loggers. They hand on to Common.Logging's LogManager, so the adapter set there
    /// (Scheduler sets a trace adapter) writes them.
    /// </summary>
    public static class Log
    {
        const string LOG_NAME = "SelraNia";
        const string SERVER_LOG_NAME = "SelraNia.Server";

        public static ILog GetLog()
        {
            return LogManager.GetLogger(LOG_NAME);
        }

        public static ILog ServerLog
        {
            get { return LogManager.GetLogger(SERVER_LOG_NAME); }
        }
    }
}
