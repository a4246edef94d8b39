// Replacement of the Quartz.NET 1.x API that the library is written against, with only the members
// that it calls. Impl/StdSchedulerFactory.cs hands them on to the served Quartz.
using System;
using System.Collections;
using System.Globalization;
using Quartz.Util;

namespace Quartz
{
    /// <summary>
    /// A job whose job data map changes persist to its next run, and whose runs do not overlap.
    /// </summary>
    public interface IStatefulJob
    {
        void Execute(JobExecutionContext context);
    }

    public class JobExecutionContext
    {
        public JobDetail JobDetail { get; set; }
        public Trigger Trigger { get; set; }
        public bool Recovering { get; set; }
        public DateTime? NextFireTimeUtc { get; set; }
        public DateTime? ScheduledFireTimeUtc { get; set; }
    }

    public class JobDetail
    {
        public JobDetail(string name, string group, Type jobType)
        {
            Name = name;
            Group = group;
            JobType = jobType;
            JobDataMap = new JobDataMap();
        }

        public string Name { get; private set; }
        public string Group { get; private set; }
        public Type JobType { get; private set; }
        public string Description { get; set; }
        public bool RequestsRecovery { get; set; }
        public bool Durable { get; set; }
        public JobDataMap JobDataMap { get; private set; }
    }

    public class JobDataMap : DirtyFlagMap
    {
        /// <summary>
        /// Reads an int or its text.
        /// </summary>
        public int GetInt(string key)
        {
            return Convert.ToInt32(this[key], CultureInfo.InvariantCulture);
        }
    }

    public class Trigger
    {
        public Trigger(string name, string group)
        {
            Name = name;
            Group = group;
        }

        public string Name { get; private set; }
        public string Group { get; private set; }
        public DateTime StartTimeUtc { get; set; }
        public DateTime? EndTimeUtc { get; set; }
    }

    public class CronTrigger : Trigger
    {
        public CronTrigger(string name, string group, string cronExpression)
            : base(name, group)
        {
            CronExpressionString = cronExpression;
        }

        public string CronExpressionString { get; private set; }
    }

    /// <summary>
    /// In the order of the served Quartz's states, so that one converts to the other.
    /// </summary>
    public enum TriggerState
    {
        Normal,
        Paused,
        Complete,
        Error,
        Blocked,
        None
    }

    public interface ISchedulerFactory
    {
        IScheduler GetScheduler();
    }

    public interface IScheduler
    {
        string SchedulerName { get; }
        bool IsStarted { get; }
        bool IsShutdown { get; }
        void Start();
        void Shutdown(bool waitForJobsToComplete);
        void ScheduleJob(JobDetail jobDetail, Trigger trigger);
        bool DeleteJob(string jobName, string groupName);
        /// <returns>null when there is no such job.</returns>
        JobDetail GetJobDetail(string jobName, string groupName);
        string[] GetJobNames(string groupName);
        Trigger[] GetTriggersOfJob(string jobName, string groupName);
        TriggerState GetTriggerState(string triggerName, string triggerGroup);
        void PauseJob(string jobName, string groupName);
        void ResumeJob(string jobName, string groupName);
    }
}

namespace Quartz.Util
{
    public class DirtyFlagMap
    {
        public DirtyFlagMap()
        {
            WrappedMap = new Hashtable();
        }

        /// <summary>
        /// A missing key reads as null.
        /// </summary>
        public IDictionary WrappedMap { get; private set; }

        public object this[object key]
        {
            get { return WrappedMap[key]; }
            set { WrappedMap[key] = value; }
        }

        public void Add(object key, object value)
        {
            WrappedMap.Add(key, value);
        }
    }
}
