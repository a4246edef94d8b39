// Replacement of Quartz.NET 1.x's StdSchedulerFactory and scheduler: every call is handed on to
// the served Quartz (extern alias ServedQuartz), and its jobs run through StatefulJobAdapter.
extern alias ServedQuartz;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Served = ServedQuartz::Quartz;
using ServedImpl = ServedQuartz::Quartz.Impl;
using ServedMatchers = ServedQuartz::Quartz.Impl.Matchers;

namespace Quartz.Impl
{
    public class StdSchedulerFactory : ISchedulerFactory
    {
        // The served Quartz refuses properties it does not know, names the 1.x provider otherwise,
        // and needs a serializer beside a database job store.
        const string MISFIRE_POLICY_KEY = "quartz.scheduler.misfirePolicy";
        const string JOB_STORE_TYPE_KEY = "quartz.jobStore.type";
        const string SERIALIZER_TYPE_KEY = "quartz.serializer.type";
        const string SERIALIZER_TYPE = "Quartz.Simpl.SystemTextJsonObjectSerializer, Quartz.Serialization.SystemTextJson";
        const string PROVIDER_KEY_SUFFIX = ".provider";
        const string SQL_SERVER_1X_PROVIDER = "SqlServer-20";
        const string SQL_SERVER_PROVIDER = "SqlServer";

        readonly NameValueCollection _properties;

        public StdSchedulerFactory(NameValueCollection properties)
        {
            _properties = new NameValueCollection(properties);
            _properties.Remove(MISFIRE_POLICY_KEY);
            foreach (string key in _properties.AllKeys)
            {
                if (key.EndsWith(PROVIDER_KEY_SUFFIX) && _properties[key] == SQL_SERVER_1X_PROVIDER)
                {
                    _properties[key] = SQL_SERVER_PROVIDER;
                }
            }
            if (_properties[JOB_STORE_TYPE_KEY] != null)
            {
                _properties[SERIALIZER_TYPE_KEY] = SERIALIZER_TYPE;
            }
        }

        public IScheduler GetScheduler()
        {
            return new StdScheduler(Wait(new ServedImpl.StdSchedulerFactory(_properties).GetScheduler()));
        }

        internal static T Wait<T>(Task<T> task)
        {
            return task.GetAwaiter().GetResult();
        }

        internal static void Wait(Task task)
        {
            task.GetAwaiter().GetResult();
        }
    }

    class StdScheduler : IScheduler
    {
        readonly Served.IScheduler _served;

        public StdScheduler(Served.IScheduler served)
        {
            _served = served;
        }

        public string SchedulerName { get { return _served.SchedulerName; } }
        public bool IsStarted { get { return _served.IsStarted; } }
        public bool IsShutdown { get { return _served.IsShutdown; } }

        public void Start()
        {
            StdSchedulerFactory.Wait(_served.Start());
        }

        public void Shutdown(bool waitForJobsToComplete)
        {
            StdSchedulerFactory.Wait(_served.Shutdown(waitForJobsToComplete));
        }

        /// <summary>
        /// The served job is a StatefulJobAdapter that keeps the job type in its data.
        /// </summary>
        public void ScheduleJob(JobDetail jobDetail, Trigger trigger)
        {
            Served.JobDataMap data = new Served.JobDataMap();
            foreach (DictionaryEntry entry in jobDetail.JobDataMap.WrappedMap)
            {
                data[(string)entry.Key] = entry.Value;
            }
            data[StatefulJobAdapter.JOB_TYPE_KEY] = jobDetail.JobType.AssemblyQualifiedName;

            Served.IJobDetail servedJob = Served.JobBuilder.Create<StatefulJobAdapter>()
                .WithIdentity(jobDetail.Name, jobDetail.Group)
                .WithDescription(jobDetail.Description)
                .RequestRecovery(jobDetail.RequestsRecovery)
                .StoreDurably(jobDetail.Durable)
                .UsingJobData(data)
                .Build();
            // Only a CronTrigger is handed on: any other Trigger fails this cast with
            // InvalidCastException, whereas Quartz 1.x schedules any trigger type.
            Served.ITrigger servedTrigger = Served.TriggerBuilder.Create()
                .WithIdentity(trigger.Name, trigger.Group)
                .WithSchedule(Served.CronScheduleBuilder.CronSchedule(((CronTrigger)trigger).CronExpressionString))
                .StartAt(ToUtcOffset(trigger.StartTimeUtc))
                .EndAt(trigger.EndTimeUtc.HasValue ? ToUtcOffset(trigger.EndTimeUtc.Value) : (DateTimeOffset?)null)
                .Build();
            StdSchedulerFactory.Wait(_served.ScheduleJob(servedJob, servedTrigger));
        }

        public bool DeleteJob(string jobName, string groupName)
        {
            return StdSchedulerFactory.Wait(_served.DeleteJob(new Served.JobKey(jobName, groupName)));
        }

        public JobDetail GetJobDetail(string jobName, string groupName)
        {
            Served.IJobDetail servedJob = StdSchedulerFactory.Wait(_served.GetJobDetail(new Served.JobKey(jobName, groupName)));
            return servedJob == null ? null : StatefulJobAdapter.ToJobDetail(servedJob);
        }

        public string[] GetJobNames(string groupName)
        {
            var keys = StdSchedulerFactory.Wait(_served.GetJobKeys(ServedMatchers.GroupMatcher<Served.JobKey>.GroupEquals(groupName)));
            return keys.Select(key => key.Name).ToArray();
        }

        public Trigger[] GetTriggersOfJob(string jobName, string groupName)
        {
            var triggers = StdSchedulerFactory.Wait(_served.GetTriggersOfJob(new Served.JobKey(jobName, groupName)));
            return triggers.Select(StatefulJobAdapter.ToTrigger).ToArray();
        }

        public TriggerState GetTriggerState(string triggerName, string triggerGroup)
        {
            return (TriggerState)StdSchedulerFactory.Wait(_served.GetTriggerState(new Served.TriggerKey(triggerName, triggerGroup)));
        }

        public void PauseJob(string jobName, string groupName)
        {
            StdSchedulerFactory.Wait(_served.PauseJob(new Served.JobKey(jobName, groupName)));
        }

        public void ResumeJob(string jobName, string groupName)
        {
            StdSchedulerFactory.Wait(_served.ResumeJob(new Served.JobKey(jobName, groupName)));
        }

        static DateTimeOffset ToUtcOffset(DateTime utc)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
        }
    }

    /// <summary>
    /// The one served job type: it creates the IStatefulJob type kept in its data and runs it with a
    /// 1.x context; the data map changes of that run are kept for the next one.
    /// </summary>
    [Served.PersistJobDataAfterExecution]
    [Served.DisallowConcurrentExecution]
    public class StatefulJobAdapter : Served.IJob
    {
        internal const string JOB_TYPE_KEY = "Quartz.JobType";

        public Task Execute(Served.IJobExecutionContext context)
        {
            JobDetail jobDetail = ToJobDetail(context.JobDetail);
            IStatefulJob job = (IStatefulJob)Activator.CreateInstance(jobDetail.JobType);
            job.Execute(new JobExecutionContext
            {
                JobDetail = jobDetail,
                Trigger = ToTrigger(context.Trigger),
                Recovering = context.Recovering,
                NextFireTimeUtc = context.NextFireTimeUtc?.UtcDateTime,
                ScheduledFireTimeUtc = context.ScheduledFireTimeUtc?.UtcDateTime
            });
            foreach (DictionaryEntry entry in jobDetail.JobDataMap.WrappedMap)
            {
                context.JobDetail.JobDataMap[(string)entry.Key] = entry.Value;
            }
            return Task.CompletedTask;
        }

        internal static JobDetail ToJobDetail(Served.IJobDetail servedJob)
        {
            Type jobType = Type.GetType(servedJob.JobDataMap.GetString(JOB_TYPE_KEY), true);
            JobDetail jobDetail = new JobDetail(servedJob.Key.Name, servedJob.Key.Group, jobType);
            foreach (var entry in servedJob.JobDataMap)
            {
                if (entry.Key != JOB_TYPE_KEY) { jobDetail.JobDataMap.Add(entry.Key, entry.Value); }
            }
            return jobDetail;
        }

        /// <summary>
        /// A cron trigger keeps its expression; any other, such as the one a recovery runs on, is a
        /// plain trigger.
        /// </summary>
        internal static Trigger ToTrigger(Served.ITrigger servedTrigger)
        {
            Served.ICronTrigger cron = servedTrigger as Served.ICronTrigger;
            Trigger trigger = cron != null ?
                new CronTrigger(cron.Key.Name, cron.Key.Group, cron.CronExpressionString) :
                new Trigger(servedTrigger.Key.Name, servedTrigger.Key.Group);
            trigger.StartTimeUtc = servedTrigger.StartTimeUtc.UtcDateTime;
            trigger.EndTimeUtc = servedTrigger.EndTimeUtc?.UtcDateTime;
            return trigger;
        }
    }
}
