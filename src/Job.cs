/*
 * Base class for Quartz jobs. On each run, Execute(context) loads job state from the JobDataMap,
 * counts the run and enforces the occurrence cap. It also skips weeks or months outside the repeat
 * interval, adjusts the next fire time and then hands off to the subclass's own Execute. GetData
 * writes the same string keys that LoadData reads, so a job's settings round-trip through the map.
 * CreateCJob and CopyPropertiesFrom/To move values to and from the CJob contract. Static helpers
 * turn user or group ids into email addresses and send error alerts.
 */
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using SelraNia.Shared.JobScheduler.Utilities;
using Quartz;
using Quartz.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonLogging = SelraNia.Common.Logging;

namespace SelraNia.Shared.JobScheduler
{
    /// <summary>
    /// As an IStatefulJob under Quartz, changes made to the JobDataMap during a run are stored for
    /// the next run; the occurrence counter depends on this.
    /// </summary>
    public abstract class Job : IStatefulJob
    {
        // Keys
        const string USER_ENTITY_NAME           = "User";
        const string CREATOR_ENTITY_NAME        = "Creator";
        /// <summary>
        /// Entity id keys are the entity name plus "ID": "UserID", "CreatorID", or "ReportID" for
        /// an entity named Report.
        /// </summary>
        const string ENTITY_ID_KEY_FORMAT       = "{0}ID";
        const string GROUP_NAME_FORMAT          = "{0}-{1}-{2}";
        const string MAX_OCCURRENCES_KEY        = "MaxOccurrences";
        const string OCCURRENCES_KEY            = "Occurrences";
        const string EVERY_WEEK_KEY           = "EveryWeek";
        const string EVERY_MONTH_KEY          = "EveryMonth";
        //Email
        protected const string DEFAULT_FROM_MAIL    = "dont@reply.me";
        protected const string ERROR_DEFAULT_SUBJECT= "(UNKNOWN SUBJECT)";
        protected const string ERROR_DEFAULT_MESSAGE= "Unknown Error";
        protected const string ERROR_SUFIX          = "See log for more details.";
        /// <summary>
        /// Run counter read from and written back to the JobDataMap; GetData also exports it.
        /// </summary>
        private int _occurrences;

        /// <returns>true if execution is reported to be successful.</returns>
        abstract public bool Execute(string JobName, IDictionary data, DateTime? NextFireTimeUTC = null);
        /// <summary>
        /// Must return a new instance of the subclass's CJob type; CreateCJob throws if it returns
        /// null.
        /// </summary>
        abstract protected CJob CreateBlankCJob();

        #region Constructors
        /// <summary> Creates default job with unique name.</summary>
        protected Job() 
        {
            // A fresh GUID-based name, used when no name is given.
            Name = CreateUniqueName();
        }
        protected Job(long userId, long creatorId, long entityId) : this() 
        {
            UserId = userId;
            CreatorId = creatorId;
            EntityId = entityId;
        }
        #endregion

        #region Common Properties
        /// <summary>
        /// Must be non-empty before GetData or ReadEntityID run, since it forms the entity id key;
        /// null or empty throws ArgumentException.
        /// </summary>
        public string EntityName { get; set; }
        public string Name { get; set; }
        public long UserId { get; set; }
        public long CreatorId { get; set; }
        public long EntityId { get; set; }
        public int MaxOccurrences { get; set; }
        /// <summary> Repetition interval. For example if it set to 2 then job will be executed every second week.</summary>
        public int EveryWeek { get; set; }
        /// <summary> Repetition interval. For example if it set to 2 then job will be executed every two month.</summary>
        public int EveryMonth { get; set; }
        public bool Enabled { get; set; }
        #endregion

        #region Public Methods
        public void Execute(JobExecutionContext context)
        {
            JobLog jobLog = new JobLog(context.JobDetail.Name);
            jobLog.Write(JobLog.Level.Information, "Starting in recover mode = {0}.", context.Recovering);
            // Runs before the try block, so a missing or malformed required key makes this method
            // throw to Quartz rather than being logged.
            LoadData(context.JobDetail.JobDataMap.WrappedMap);

            // The counter is raised and stored before every check below, so runs skipped by the
            // cap or the week/month rules also count. Example: stored 3, MaxOccurrences 3 gives 4,
            // which is over the cap and returns.
            _occurrences = context.JobDetail.JobDataMap.GetInt(OCCURRENCES_KEY) + 1;
            context.JobDetail.JobDataMap[OCCURRENCES_KEY] = _occurrences.ToString();

            // Zero or a negative value means no cap.
            if (MaxOccurrences > 0)
            {
                jobLog.Write(JobLog.Level.Information, "Occurrence number is {0} of {1}.", _occurrences, MaxOccurrences);
                if (_occurrences > MaxOccurrences) 
                {
                    jobLog.Write(JobLog.Level.Warning, "Maximum number of occurrences reached.");
                    return;
                }
            }

            DateTime? nextFireTimeUTC = context.NextFireTimeUtc;
            if (nextFireTimeUTC.HasValue && context.ScheduledFireTimeUtc.HasValue)
            {
                TimeSpan newTimeOfDay = context.ScheduledFireTimeUtc.Value.TimeOfDay;
                jobLog.Write(JobLog.Level.Information, "Updating time for nextFireTimeUtc from {0} to {1}", nextFireTimeUTC.Value.TimeOfDay.ToString(), newTimeOfDay.ToString());
                // Keeps the next fire date but takes the time of day of this run's scheduled time.
                // Example: scheduled at 09:00, next at 10:00 on some day, becomes 09:00 on that
                // day.
                nextFireTimeUTC = nextFireTimeUTC.Value.Date + newTimeOfDay;
            }

            // Week and month skipping is not applied while Quartz is recovering a missed run, so a
            // recovered run always proceeds.
            if (EveryWeek > 0 && !context.Recovering)
            {
                DateTime currentDate = context.ScheduledFireTimeUtc.Value;
                DateTime jobStartDate = context.Trigger.StartTimeUtc;
                jobLog.Write(JobLog.Level.Information, "Repeat every {0} week(s) starting '{1}'.", EveryWeek, jobStartDate.Date);
                                
                bool isCurrentWeekScheduled = true;
                // Starts as true so that a failed check still lets the job run.
                try
                {
                    isCurrentWeekScheduled = DateUtility.IsScheduledWeek(currentDate, jobStartDate, EveryWeek);
                }
                catch(Exception ex)
                {
                    jobLog.Write(JobLog.Level.Error, "Failed to check scheduled week: {0}", ex.Message);
                }

                if (!isCurrentWeekScheduled)
                {
                    jobLog.Write(JobLog.Level.Warning, "Current week ('{0}') isn't scheduled.", currentDate.Date);
                    return;
                }
                else if (nextFireTimeUTC.HasValue && EveryWeek > 1)
                {
                    // Only the value passed to the subclass moves; the trigger is unchanged.
                    // Example: EveryWeek 3 adds 14 days to the next fire time.
                    int days = (EveryWeek - 1) * 7;
                    nextFireTimeUTC = nextFireTimeUTC.Value.AddDays(days);
                }
            }

            if (EveryMonth > 0 && !context.Recovering)
            {
                DateTime currentDate = context.ScheduledFireTimeUtc.Value;
                DateTime jobStartDate = context.Trigger.StartTimeUtc;
                jobLog.Write(JobLog.Level.Information, "Repeat every {0} month(s) starting '{1}'.", EveryMonth, jobStartDate.Date);

                bool isCurrentMonthScheduled = true;
                try
                {
                    isCurrentMonthScheduled = DateUtility.IsScheduledMonth(currentDate, jobStartDate, EveryMonth);
                }
                catch (Exception ex)
                {
                    jobLog.Write(JobLog.Level.Error, "Failed to check scheduled week: {0}", ex.Message);
                }

                if (!isCurrentMonthScheduled)
                {
                    jobLog.Write(JobLog.Level.Warning, "Current month ('{0}') isn't scheduled.", currentDate.Date);
                    return;
                }
                else if (nextFireTimeUTC.HasValue && 12 % EveryMonth != 0)
                {
                    nextFireTimeUTC =  currentDate.AddMonths(EveryMonth);
                }
            }

            try
            {
                // Only the subclass call is guarded, so its exceptions are logged and the
                // scheduler thread continues.
                bool success = Execute(context.JobDetail.Name, context.JobDetail.JobDataMap.WrappedMap, nextFireTimeUTC);
                jobLog.Write(JobLog.Level.Information, "Reported execution success = {0}.", success);
            }
            catch (Exception ex)
            {
                // But never crash the scheduler
                jobLog.Write(JobLog.Level.Error, ex.ToString());
            }
        }
        /// <summary>
        /// Builds the string map that LoadData parses back; throws ArgumentException if EntityName
        /// is empty. A freshly built job exports an occurrence count of 0.
        /// </summary>
        public virtual IDictionary GetData()
        {
            return new Dictionary<string, string>
                       {
                               {FormatEntityIdKey(USER_ENTITY_NAME), UserId.ToString()},
                               {FormatEntityIdKey(CREATOR_ENTITY_NAME), CreatorId.ToString()},
                               {FormatEntityIdKey(EntityName), EntityId.ToString()},
                               {MAX_OCCURRENCES_KEY, MaxOccurrences.ToString()},
                               {OCCURRENCES_KEY, _occurrences.ToString()},
                               {EVERY_WEEK_KEY, EveryWeek.ToString()},
                               {EVERY_MONTH_KEY, EveryMonth.ToString()}
                       };
        }
        public static string CreateUniqueName()
        {
            return Guid.NewGuid().ToString("N");
        }
        public string CreateGroupName()
        {
            return CreateGroupName(UserId, EntityName); 
        }
        /// <summary>
        /// Example: userId 42 with entity name Report gives "User-42-Report".
        /// </summary>
        public static string CreateGroupName(long userId, string entityName)
        {
            return string.Format(GROUP_NAME_FORMAT, USER_ENTITY_NAME, userId, entityName);    
        }
        public static T FromData<T>(IDictionary data) where T : Job, new()
        {
            // Null data gives null instead of a job.
            if (data == null) return null;

            T job = new T();
            // The new T's parameterless constructor must set EntityName, or LoadData cannot form
            // the entity id key.
            job.LoadData(data);
            return job;
        }
        public void CopyPropertiesFrom(CJob cJob)
        {
            // The property matching is done by ClassUtil; this job receives the contract's values.
            ClassUtil.CopyProperties(cJob, this);
        }
        public void CopyPropertiesTo(CJob cJob)
        {
            ClassUtil.CopyProperties(this, cJob);
        }
        public CJob CreateCJob()
        {
            // The subclass chooses the concrete contract type; this method then fills it from this
            // job's properties.
            CJob cJob = CreateBlankCJob();
            if (cJob == null) { throw new Exception(string.Format("The return value of method 'CreateBlankCJob' in class '{0}' can't be null.", GetType().FullName)); }
            CopyPropertiesTo(cJob);
            return cJob;
        }
        #endregion

        protected virtual void LoadData(IDictionary data)
        {
            // UserID and the entity id are required; a missing key throws KeyNotFoundException out
            // of this method.
            UserId = ReadUserID(data);
            EntityId = ReadEntityID(data);
            try
            {
                CreatorId = ReadCreatorId(data);
            }
            catch (KeyNotFoundException)
            {
                CommonLogging.Log.GetLog().Warn(string.Format("CreatorId is missing for EntityId #{0}. Using value '{1}' of UserId.", EntityId, UserId));
                // Older job state without a creator key falls back to the owner.
                CreatorId = UserId;
            }
            // Both counters are required keys, unlike the week and month intervals below.
            MaxOccurrences = ReadValueAsInt(data, MAX_OCCURRENCES_KEY);

            _occurrences = ReadValueAsInt(data, OCCURRENCES_KEY);
            // When a key is missing, the property keeps its current value, which is 0 on a new
            // job, so week and month skipping is off.
            try { EveryWeek = ReadValueAsInt(data, EVERY_WEEK_KEY); } catch (KeyNotFoundException) { CommonLogging.Log.GetLog().Warn(string.Format("Couldn't find the '{0}' value in job state.", EVERY_WEEK_KEY)); }
            try { EveryMonth = ReadValueAsInt(data, EVERY_MONTH_KEY); } catch (KeyNotFoundException) { CommonLogging.Log.GetLog().Warn(string.Format("Couldn't find the '{0}' value in job state.", EVERY_MONTH_KEY)); }
        }
        /// <summary>  Override to change UserID reading from IDictionary.</summary>
        protected virtual long ReadUserID(IDictionary data)
        {
            string key = FormatEntityIdKey(USER_ENTITY_NAME);
            return ReadValueAsLong(data, key);
        }
        /// <summary>
        /// A missing key throws KeyNotFoundException, which LoadData handles by using UserId
        /// instead.
        /// </summary>
        protected virtual long ReadCreatorId(IDictionary data)
        {
            string key = FormatEntityIdKey(CREATOR_ENTITY_NAME);
            return ReadValueAsLong(data, key);
        }
        /// <summary> Override to change EntityID reading from IDictionary.</summary>
        protected virtual long ReadEntityID(IDictionary data)
        {
            string key = FormatEntityIdKey(EntityName);
            return ReadValueAsLong(data, key);
        }
        /// <summary>
        /// Values are stored as strings, so a non-string value or non-numeric text throws the
        /// generic wrong-format exception.
        /// </summary>
        protected int ReadValueAsInt(IDictionary data, string key)
        {
            string text = ReadValueAsString(data, key);
            int number;
            if (!int.TryParse(text, out number)) { ThrowWrongValueFormat(text); }
            return number;
        }
        protected long ReadValueAsLong(IDictionary data, string key)
        {
            string text = ReadValueAsString(data, key);
            long number;
            if (!long.TryParse(text, out number)) { ThrowWrongValueFormat(text); }
            return number;
        }
        protected string ReadValueAsString(IDictionary data, string key)
        {
            object value = ReadValue(data, key);
            // A value that is not a string becomes null here and then fails the numeric parse in
            // the callers.
            string text = value as string;
            if (value == null) { ThrowWrongValueFormat(value); }
            return text;
        }
        /// <summary>
        /// A missing key and a key stored with a null value are handled the same way: both are
        /// logged at debug level and thrown as KeyNotFoundException.
        /// </summary>
        protected object ReadValue(IDictionary data, string key)
        {
            if (data == null) { throw new ArgumentNullException("data"); }
            object value = data[key];
            if (value == null) { CommonLogging.Log.ServerLog.Debug(string.Format("Key '{0}' not found.", key));throw new KeyNotFoundException(string.Format("Key '{0}' not found.", key)); }
            return value;
        }
        private string FormatEntityIdKey(string entityName)
        {
            if (string.IsNullOrEmpty(entityName)) { throw new ArgumentException("Empty entity name."); }
            return string.Format(ENTITY_ID_KEY_FORMAT, entityName);
        }
        private void ThrowWrongValueFormat(object value)
        {
            throw new Exception(string.Format("Value '{0}' is in wrong format.", value));
        }

        /// <summary>
        /// The sender address comes from GetFromEmail; the alert is handed to AdminLogic for
        /// delivery.
        /// </summary>
        protected static void SendErrorEmail(string subject, string body, string recipients)
        {
            AlertDetails details = new AlertDetails(GetFromEmail(), recipients, subject, body);
            GlobalSettings.Logic.AdminLogic.SendSystemAlert(details);
        }
        /// <summary>
        /// Ids are first resolved to a comma-separated address list through CreateUserEmailList.
        /// </summary>
        protected static void SendErrorEmail(string subject, string body, long[] recipients)
        {
            string recipientString = CreateUserEmailString(recipients);
            SendErrorEmail(subject, body, recipientString);
        }
        protected static string CreateUserEmailString(long[] userIds)
        {
            return string.Join(",", CreateUserEmailList(userIds).ToArray());
        }
        /// <summary>
        /// Ids with no cached principal are skipped, group ids expand to their members' addresses,
        /// and duplicates keep their first position. Null input yields an empty list.
        /// </summary>
        protected static List<string> CreateUserEmailList(IEnumerable<long> userIds)
        {
            List<string> emails = new List<string>();
            if (userIds != null)
            {
                foreach (long userId in userIds)
                {
                    Principal principal =  PrincipalCache.GetPrincipal(userId);
                    if (principal == null) { continue;}

                    if (principal.PrincipalType == PrincipalTypeEnum.Group)
                    {
                        Group group = principal as Group;
                        foreach(var user in group.Members)
                        {
                            if (!emails.Contains(user.PrettyEmailAddress)) { emails.Add(user.PrettyEmailAddress); }
                        }
                    }
                    else
                    {
                        if (!emails.Contains(principal.PrettyEmailAddress)) { emails.Add(principal.PrettyEmailAddress); }
                    }
                }
                // After lookup, all the given ids are evicted from the account cache, including
                // ones that were skipped.
                PrincipalCache.Wrapper.AccountCache.Remove(userIds.ToArray());
            }
            return emails;
        }
        /// <summary>
        /// Example: format "Job {0} failed." with name "Nightly" and null ex gives three lines:
        /// "Job Nightly failed.", "Unknown Error", "See log for more details."
        /// </summary>
        protected static string GetErrorBody(string messageFormat, string jobDisplayName, Exception ex)
        {
            string errorMessage = ex == null ? ERROR_DEFAULT_MESSAGE : ex.Message;
            errorMessage += Environment.NewLine + ERROR_SUFIX;
            return string.Format(messageFormat, jobDisplayName) + Environment.NewLine + errorMessage;
        }
        /// <summary>
        /// On a server, the SystemEmail setting of the SelraNia.Server section is used; elsewhere
        /// the fixed no-reply address is used.
        /// </summary>
        static string GetFromEmail()
        {
            if (GlobalSettings.IsServer)
            {
                return GlobalSettings.ServerSettings["SelraNia.Server"].AsString("SystemEmail");
            }
            else
            {
                return DEFAULT_FROM_MAIL;
            }
        }
    }
}
