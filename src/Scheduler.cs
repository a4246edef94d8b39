/*
 * Wraps a Quartz.NET scheduler that is created lazily from properties built for this instance: an
 * ADO job store on SQL Server with this table prefix when a connection string is set, otherwise
 * Quartz's default in-memory store. Each job is stored under a group name built from the user and
 * the job type's entity name, and is given one cron trigger made by CronUtility from a Recurrence.
 * Loading reverses this: Job objects are rebuilt from the job data map, and Recurrence objects
 * from the trigger's cron expression, its start and end times, its paused state and the interval
 * values kept on the job. Start and every job operation call Initialize first. Stop shuts Quartz
 * down and drops it, so the next call builds a fresh scheduler.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using SelraNia.Common;
using SelraNia.Common.Config;
using SelraNia.Common.JobScheduler;
using SelraNia.Common.Logging;
using SelraNia.Shared.JobScheduler.Utilities;
using Common.Logging;
using Common.Logging.Simple;
using Quartz;
using Quartz.Impl;
using Recurrence = SelraNia.Shared.JobScheduler.Recurrence;

namespace SelraNia.Shared.JobScheduler
{
    [Serializable]
    public class Scheduler : MarshalByRefObject
    {
        #region [ Fields ]

        /// <summary>
        /// Static, so it serializes instance-ID creation and scheduler creation across all
        /// Scheduler objects, not just this one.
        /// </summary>
        static readonly object _locker = new object();
        /// <summary>
        /// Construction-time tick count, passed to Quartz as the instance ID.
        /// </summary>
        readonly long _instanceID;
        /// <summary>
        /// Null until Initialize runs, and null again after Stop.
        /// </summary>
        IScheduler _scheduler;
        private string tablePrefix;
        #endregion

        #region [ Properties ]

        public string ConnectionString { get; set; }

        public string TablePrefix { get { return tablePrefix; } }

        #endregion

        #region [ Constructors ]

        public Scheduler()
        {
            lock (_locker)
            {
                _instanceID = DateTime.Now.Ticks;
            }
            // Replaces the process-wide Common.Logging adapter each time a Scheduler is
            // constructed.
            LogManager.Adapter = new TraceLoggerFactoryAdapter();

        }

        /// <summary>
        /// The table prefix ends up both in the Quartz instance name and, with a connection string,
        /// as the prefix of the job store tables.
        /// </summary>
        public Scheduler(string connectionString, string tablePrefix)
            : this()
        {
            ConnectionString = connectionString;
            this.tablePrefix = tablePrefix;

            // A null connection string leaves the global SelraNia connection untouched; it is only
            // changed when it differs from the new one.
            if (connectionString != null)
            {
                //Set connection string for GlobalSettings.DBS
                if (GlobalSettings.DBS.SelraNia == null ||
                    !GlobalSettings.DBS.SelraNia.Equals(connectionString))
                {
                    GlobalSettings.DBS.ChangeSelraNiaConnectionString(connectionString);
                }
            }

        }
        #endregion

        #region [ Methods ]

        public void Initialize()
        {
            Log.GetLog().Debug("Entering Initialize");
            // Double-checked creation: this unlocked test skips the lock once a scheduler exists,
            // and the test inside the lock stops two threads from both building one.
            if (_scheduler != null)
            {
                Log.GetLog().Debug("_scheduler already exists, Exiting Initialize");
                return;
            }
            lock (_locker)
            {
                if (_scheduler == null)
                {
                    Log.GetLog().Debug("_scheduler is null, creating instance");
                    var properties = CreateProperties();
                    var props = "";
                    var delim = "";
                    // Builds a "{key: value},{key: value}" string of every property, purely for
                    // the debug log.
                    foreach (var prop in properties.AllKeys)
                    {
                        props = props + delim + "{" + prop + ": " + properties[prop] + "}";
                        delim = ",";
                    }

                    Log.GetLog().Debug("_scheduler properties: " + props);
                    Log.GetLog().Debug("creating new chedulerFactory");
                    // The property collection decides the instance name, the job store and the
                    // data source that GetScheduler uses.
                    ISchedulerFactory schFactory = new StdSchedulerFactory(properties);
                    Log.GetLog().Debug("Getting Scheduler");
                    _scheduler = schFactory.GetScheduler();
                    Log.GetLog().Debug("returned scheduler: " + (_scheduler != null ? _scheduler.SchedulerName : "null"));
                }
            }
            Log.GetLog().Debug("Exiting Initialize");
        }

        public void Start()
        {
            Log.GetLog().Debug("Entering Start");
            Initialize();
            // Quartz cannot be started after shutdown, so Stop drops the Quartz scheduler and
            // Initialize builds a new one.
            if (!_scheduler.IsStarted)
            {
                Log.GetLog().Debug("Starting scheduler");
                _scheduler.Start();
            }
            Log.GetLog().Debug("Exiting Start");
        }

        /// <summary>
        /// Shutdown(true) waits for running jobs to finish. Clearing the field afterwards makes the
        /// next Initialize create a new scheduler, because a shut-down Quartz instance can't be
        /// restarted.
        /// </summary>
        public void Stop()
        {
            if (_scheduler == null)
            { return; }

            if (!_scheduler.IsShutdown)
            {
                _scheduler.Shutdown(true);
            }
            _scheduler = null;
        }

        /// <summary>
        /// CreateJobDetails also writes the occurrence count and interval onto the job before its
        /// data is copied into the map. The recurrence must pass IsValid, or CreateExpression
        /// throws before anything is scheduled.
        /// </summary>
        public void Add(Job job, Recurrence recurrence)
        {
            Initialize();
            JobDetail jobDetails = CreateJobDetails(job, recurrence);
            Trigger jobTrigger = CreateJobTrigger(job, recurrence);
            _scheduler.ScheduleJob(jobDetails, jobTrigger);
        }

        /// <summary>
        /// Updating is a delete followed by a re-add, so the trigger gets a new unique name and its
        /// start time is worked out again. A disabled recurrence is then paused by job name, using
        /// job.UserId and the entity name of T.
        /// </summary>
        public void Update<T>(Job job, Recurrence recurrence) where T : Job, new()
        {
            Initialize();
            Remove(job);
            Add(job, recurrence);
            if (!recurrence.Enabled)
            {
                Disable<T>(job.UserId, job.Name);
            }
        }

        /// <summary>
        /// Quartz's DeleteJob also removes the job's triggers.
        /// </summary>
        public void Remove(Job job)
        {
            Initialize();
            _scheduler.DeleteJob(job.Name, job.CreateGroupName());
        }

        public void Remove<T>(long userId, string jobName) where T : Job, new()
        {
            Initialize();
            var entity = new T();
            var groupName = Job.CreateGroupName(userId, entity.EntityName);
            _scheduler.DeleteJob(jobName, groupName);
        }

        /// <summary>
        /// The name isn't part of the job data; it is restored from the Quartz job detail.
        /// </summary>
        public T Get<T>(long userId, string jobName) where T : Job, new()
        {
            Initialize();
            var entity = new T();
            var groupName = Job.CreateGroupName(userId, entity.EntityName);
            JobDetail details = _scheduler.GetJobDetail(jobName, groupName);

            var job = Job.FromData<T>(details.JobDataMap.WrappedMap);
            job.Name = details.Name;
            return job;
        }

        public List<ScheduledJob> LoadEntityJobs<T>(long userId, long entityId, string jobName) where T : Job, new()
        {
            // With an empty name, this falls back to loading every job of this type for the user
            // and filtering by entity. With a name, it returns a one-item list for that job alone.
            if (string.IsNullOrEmpty(jobName))
            {
               return LoadEntityJobs<T>(userId, entityId);
            }
            Initialize();

            var entity = new T();
            var groupName = Job.CreateGroupName(userId, entity.EntityName);
            JobDetail details = _scheduler.GetJobDetail(jobName, groupName);

            var job = Job.FromData<T>(details.JobDataMap.WrappedMap);
            job.Name = details.Name;

            Trigger[] triggers = _scheduler.GetTriggersOfJob(jobName, groupName);
            Recurrence recurrence;

            if (triggers.Length == 0)
            {
                // Not specified, returns a new default instance
                recurrence = new Recurrences.WeeklyRecurrence();
            }
            else
            {
                // Assuming there's only one trigger per job
                CronTrigger trigger = null;
                // Takes the first cron trigger found. If triggers exist but none is a cron
                // trigger, this throws.
                foreach (Trigger t in triggers)
                {
                    trigger = t as CronTrigger;
                    if (trigger != null)
                    { break; }
                }
                if (trigger == null)
                { throw new Exception("Unexpected type of trigger."); }

                string expression = trigger.CronExpressionString;
                // The cron expression only gives the type, time of day, days and month step. The
                // start and end times, the occurrence count and the enabled state come from the
                // trigger and the job, and the interval is replaced from the job because cron
                // can't hold it. For example, every 14 months is written as a "/2" month step but
                // kept as EveryMonth 14.
                recurrence = CronUtility.CreateRecurrence(expression);
                recurrence.StartDate = trigger.StartTimeUtc;
                if (trigger.EndTimeUtc != null)
                {
                    recurrence.EndDate = trigger.EndTimeUtc.Value;
                }
                recurrence.Occurrences = job.MaxOccurrences;
                // A paused trigger, as left by Disable, reads back as disabled on both the job and
                // the recurrence.
                job.Enabled = recurrence.Enabled = !IsTriggerPaused(trigger);
                if (recurrence.Type == RecurrenceType.Weekly)
                {
                    // A weekly cron expression has no week step, so the interval exists only as
                    // the job's EveryWeek. A zero value leaves whatever CreateRecurrence produced.
                    if (job.EveryWeek > 0)
                        recurrence.RepeatEvery = job.EveryWeek;
                }
                if (recurrence.Type == RecurrenceType.Monthly)
                {
                    if (job.EveryMonth > 0)
                        recurrence.RepeatEvery = job.EveryMonth;
                }
            }
            var list = new List<ScheduledJob>();
            list.Add(new ScheduledJob { Job = job, Recurrence = recurrence });

            return list;
        }

        /// <summary>
        /// Repeats, for every job name in the user's group for type T, the same rebuilding as the
        /// named overload above.
        /// </summary>
        public List<ScheduledJob> LoadEntityJobs<T>(long userId) where T : Job, new()
        {
            Initialize();
            var entity = new T();
            var groupName = Job.CreateGroupName(userId, entity.EntityName);
            var jobNames = _scheduler.GetJobNames(groupName);

            var list = new List<ScheduledJob>();
            foreach (string jobName in jobNames)
            {
                JobDetail details = _scheduler.GetJobDetail(jobName, groupName);

                var job = Job.FromData<T>(details.JobDataMap.WrappedMap);
                job.Name = details.Name;

                Trigger[] triggers = _scheduler.GetTriggersOfJob(jobName, groupName);
                Recurrence recurrence;

                if (triggers.Length == 0)
                {
                    // Not specified, returns a new default instance
                    recurrence = new Recurrences.WeeklyRecurrence();
                }
                else
                {
                    // Assuming there's only one trigger per job
                    CronTrigger trigger = null;
                    foreach (Trigger t in triggers)
                    {
                        trigger = t as CronTrigger;
                        if (trigger != null)
                        { break; }
                    }
                    if (trigger == null)
                    { throw new Exception("Unexpected type of trigger."); }

                    string expression = trigger.CronExpressionString;
                    recurrence = CronUtility.CreateRecurrence(expression);
                    recurrence.StartDate = trigger.StartTimeUtc;
                    if (trigger.EndTimeUtc != null)
                    {
                        recurrence.EndDate = trigger.EndTimeUtc.Value;
                    }
                    recurrence.Occurrences = job.MaxOccurrences;
                    job.Enabled = recurrence.Enabled = !IsTriggerPaused(trigger);
                    if (recurrence.Type == RecurrenceType.Weekly)
                    {
                        if (job.EveryWeek > 0)
                            recurrence.RepeatEvery = job.EveryWeek;
                    }
                    if (recurrence.Type == RecurrenceType.Monthly)
                    {
                        if (job.EveryMonth > 0)
                            recurrence.RepeatEvery = job.EveryMonth;
                    }
                }

                // Jobs without triggers still appear in the list, each paired with a default
                // weekly recurrence.
                list.Add(new ScheduledJob { Job = job, Recurrence = recurrence });
            }
            return list;
        }

        /// <summary>
        /// Loads all of the user's jobs of this type, then keeps only those whose EntityId matches;
        /// this is a filter in memory, not a Quartz query.
        /// </summary>
        public List<ScheduledJob> LoadEntityJobs<T>(long userId, long entityId) where T : Job, new()
        {
            Initialize();
            var items = LoadEntityJobs<T>(userId);
            return items.FindAll(x => x.Job.EntityId == entityId);
        }

        /// <summary>
        /// Deletes every job in the group for this user and type, whatever entity each belongs to.
        /// </summary>
        public void RemoveEntityJobs<T>(long userId) where T : Job, new()
        {
            Initialize();
            var entity = new T();
            var groupName = Job.CreateGroupName(userId, entity.EntityName);
            var jobNames = _scheduler.GetJobNames(groupName);
            foreach (string jobName in jobNames)
            {
                _scheduler.DeleteJob(jobName, groupName);
            }
        }

        /// <summary>
        /// Each job's data has to be read to learn its EntityId, and only matching jobs are
        /// deleted.
        /// </summary>
        public void RemoveEntityJobs<T>(long userId, long entityId) where T : Job, new()
        {
            Initialize();
            var entity = new T();
            var groupName = Job.CreateGroupName(userId, entity.EntityName);
            var jobNames = _scheduler.GetJobNames(groupName);
            foreach (string jobName in jobNames)
            {
                JobDetail details = _scheduler.GetJobDetail(jobName, groupName);

                var job = Job.FromData<T>(details.JobDataMap.WrappedMap);
                if (job.EntityId == entityId)
                {
                    _scheduler.DeleteJob(jobName, groupName);
                }
            }
        }

        public void Enable<T>(long userId, string jobName) where T : Job, new()
        {
            Initialize();
            var entity = new T();
            var groupName = Job.CreateGroupName(userId, entity.EntityName);
            // Resumes the job's triggers, so LoadEntityJobs reports it as enabled again.
            _scheduler.ResumeJob(jobName, groupName);
        }

        public void Disable<T>(long userId, string jobName) where T : Job, new()
        {
            Initialize();
            var entity = new T();
            var groupName = Job.CreateGroupName(userId, entity.EntityName);
            // Pauses every trigger of the job; IsTriggerPaused then reports the job as disabled
            // when it is loaded.
            _scheduler.PauseJob(jobName, groupName);
        }

        #endregion

        #region [ Helpers ]

        /// <summary>
        /// Without a connection string, no job store type is set, so Quartz falls back to its
        /// in-memory store and jobs don't outlive a shutdown.
        /// </summary>
        private NameValueCollection CreateProperties()
        {
            var properties = new NameValueCollection();
            properties["quartz.scheduler.instanceId"] = _instanceID.ToString();
            // The table prefix makes the instance name differ per scheduler type, e.g.
            // "SelraNiaScheduler" + "QRTZ_RT_".
            properties["quartz.scheduler.instanceName"] = "SelraNiaScheduler" + TablePrefix;

            //Mis-fire instructions enable you to specify what the scheduler should do when a trigger 'misfires'.
            properties["quartz.scheduler.misfirePolicy"] = "doNothing";

            if (!string.IsNullOrEmpty(ConnectionString))
            {
                properties["quartz.jobStore.type"] = "Quartz.Impl.AdoJobStore.JobStoreTX, Quartz";
                properties["quartz.jobStore.lockHandler.type"] = "Quartz.Impl.AdoJobStore.UpdateLockRowSemaphore, Quartz";
                properties["quartz.jobStore.driverDelegateType"] = "Quartz.Impl.AdoJobStore.SqlServerDelegate, Quartz";
                properties["quartz.jobStore.tablePrefix"] = TablePrefix;
                properties["quartz.jobStore.dataSource"] = "default";
                // Tells Quartz to keep job data map values as string properties rather than as
                // serialized objects.
                properties["quartz.jobStore.useProperties"] = "true";
                properties["quartz.jobStore.clustered"] = "false";
                properties["quartz.dataSource.default.provider"] = "SqlServer-20";
                properties["quartz.dataSource.default.connectionString"] = ConnectionString;
            }

            return properties;
        }

        /// <summary>
        /// Durable keeps the job stored even when it has no triggers. RequestsRecovery asks Quartz
        /// to re-run the job if the scheduler went down while it was executing.
        /// </summary>
        private JobDetail CreateJobDetails(Job job, Recurrence recurrence)
        {
            // Create a job detail instance for a given job type
            var jobDetails = new JobDetail(job.Name, job.CreateGroupName(), job.GetType())
            {
                RequestsRecovery = true, // Set it to true to set the "recovery" flag of this job
                Durable = true // To set the "durability" property of this job
            };

            // These are set on the job before GetData is read below, so the occurrence count and
            // interval can travel in the stored job data.
            job.MaxOccurrences = recurrence.Occurrences;
            if (recurrence.Type == RecurrenceType.Weekly)
            {
                job.EveryWeek = recurrence.RepeatEvery;
            }
            if (recurrence.Type == RecurrenceType.Monthly)
            {
                job.EveryMonth = recurrence.RepeatEvery;
            }

            // The job must provide data for its execution, we'll treat this as a special case.
            // However the job implementation is free to call required methods later.
            foreach (System.Collections.DictionaryEntry entry in job.GetData())
            {
                jobDetails.JobDataMap.Add(entry.Key, entry.Value);

                // A "scheduledreportid" or "scheduleditemid" entry, matched without regard to
                // case, also becomes the detail's description.
                if (entry.Key.ToString().ToLower() == "scheduledreportid" || entry.Key.ToString().ToLower() == "scheduleditemid")
                    jobDetails.Description = entry.Value.ToString();
            }

            return jobDetails;
        }

        private Trigger CreateJobTrigger(Job job, Recurrence recurrence)
        {
            // Create a cron expression
            string expression = CronUtility.CreateExpression(recurrence);
            // A fresh name on every call keeps a re-added job from clashing with a trigger name
            // that was used before.
            string jobIdentifier = Job.CreateUniqueName();
            // Create a cron trigger with a unique identifier
            var jobTrigger = new CronTrigger(jobIdentifier, job.CreateGroupName(), expression);
            // Specify trigger's start date
            if (recurrence.StartDate < DateTime.Now)
                jobTrigger.StartTimeUtc = DateTime.Now.ToUniversalTime();
            else
                jobTrigger.StartTimeUtc = recurrence.StartDate.ToUniversalTime();
            // Specify trigger's end date
            if (!recurrence.HasNoEndDate() && recurrence.Occurrences == 0)
            {
                jobTrigger.EndTimeUtc = recurrence.EndDate.ToUniversalTime();
            }

            return jobTrigger;
        }

        private bool IsTriggerPaused(Trigger trigger)
        {
            // Only the Paused state counts; any other trigger state reads as enabled.
            return _scheduler.GetTriggerState(trigger.Name, trigger.Group) == TriggerState.Paused;
        }

        #endregion
    }
}
