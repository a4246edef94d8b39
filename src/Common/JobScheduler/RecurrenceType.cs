/*
 * Explicit values 0 to 2 fix the number of each of the three recurrence kinds.
 */
namespace SelraNia.Common.JobScheduler
{
    public enum RecurrenceType
    {
        OneTime = 0,
        Weekly = 1,
        Monthly = 2
    }
}
