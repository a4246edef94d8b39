/*
 * Hands out one Scheduler per scheduler type, keyed by the type's table prefix and cached in a
 * static dictionary guarded by a lock. The connection string only matters on the first call for
 * each type; later calls get the cached instance whatever string they pass.
 */
using System;
using System.Collections.Generic;
using SelraNia.Common;
using SelraNia.Common.Config;

namespace SelraNia.Shared.JobScheduler
{
	/// <summary>
	/// Each value maps to its own table prefix and, through it, to its own Quartz instance.
	/// </summary>
	public enum SchedulerType
	{
		RecurrentTask = 0,
		ScheduledReport = 1
	}

	public class SchedulerFactory
    {
	    private static readonly object locker = new object();
		static Dictionary<string, Scheduler> schedulers = new Dictionary<string, Scheduler>();
        public static Scheduler CreateScheduler(string connectionString, SchedulerType schedulerType)
        {
	        var tablePrefix = GetTablePrefix(schedulerType);

            Scheduler scheduler;

	        lock (locker)
	        {
		        // The lookup and the insert happen under one lock, so two concurrent first calls
		        // still yield a single instance per prefix.
		        if (!schedulers.TryGetValue(tablePrefix, out scheduler))
		        {
			        scheduler = new Scheduler(connectionString, tablePrefix);
			        schedulers[tablePrefix] = scheduler;
		        }
	        }

            return scheduler;
        }

	    /// <summary>
	    /// An enum value outside the two listed ones, such as a cast integer, throws
	    /// NotSupportedException.
	    /// </summary>
	    private static string GetTablePrefix(SchedulerType schedulerType)
	    {
		    switch (schedulerType)
		    {
			    case SchedulerType.RecurrentTask:
					return TablePrefixes.RecurrentTask;
			    case SchedulerType.ScheduledReport:
					return TablePrefixes.ScheduledReport;
			    default:
				    throw new NotSupportedException(string.Format("'{0}' isn't supported.", schedulerType));
		    }
	    }
    }
}
