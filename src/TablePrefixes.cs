/*
 * Prefixes for Quartz's database tables, so that each scheduler type keeps its jobs in its own
 * tables and gets its own instance name.
 */
namespace SelraNia.Shared.JobScheduler
{
    public sealed class TablePrefixes
    {
        public const string BasePrefix = "QRTZ_";
        public const string RecurrentTask = "QRTZ_RT_";
        public const string ScheduledReport = "QRTZ_SR_";
    }
}
