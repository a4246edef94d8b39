/*
 * Writes job-tagged messages at three levels to both the shared application log and
 * System.Diagnostics tracing. The trace copy carries an extra fixed prefix.
 */
using SelraNia.Common.Logging;
using System;
using System.Diagnostics;

namespace SelraNia.Shared.JobScheduler.Utilities
{
    class JobLog
    {
        internal enum Level
        {
            Information = 0,
            Warning = 1,
            Error = 2
        }

        public JobLog(string jobName)
        {
            _jobName = jobName;
        }

        #region [ Public methods ]

        /// <summary>
        /// For job "Nightly" and message "Done", the text is "Job 'Nightly'. Done". Any exception,
        /// including one for an unsupported level, is swallowed, and the bare message goes to the
        /// console without the job name.
        /// </summary>
        public void Write(Level level, string message)
        {
            try
            {
                string text = string.Format(MESSAGE_FORMAT, _jobName, message);
                string textWithPrefix = QUARTZ_PREFIX + text;

                switch (level)
                {
                    case Level.Information:
                        Log.GetLog().Info(text);
                        Trace.TraceInformation(textWithPrefix);
                        break;
                    case Level.Warning:
                        Log.GetLog().Warn(text);
                        Trace.TraceWarning(textWithPrefix);
                        break;
                    case Level.Error:
                        Log.GetLog().Error(text);
                        Trace.TraceError(textWithPrefix);
                        break;
                    default:
                        throw new NotSupportedException(string.Format("'{0}' isn't supported.", level));
                }
            }
            catch
            {
                Console.Write(message);
            }
        }

        /// <summary>
        /// The formatting runs outside the try block, so a format string that doesn't match its
        /// arguments throws to the caller.
        /// </summary>
        public void Write(Level level, string format, params object[] args)
        {
            string message = string.Format(format, args);
            Write(level, message);
        }

        #endregion

        const string MESSAGE_FORMAT = "Job '{0}'. {1}";
        const string QUARTZ_PREFIX = "Quartz (AB) - ";

        readonly string _jobName;
    }
}
