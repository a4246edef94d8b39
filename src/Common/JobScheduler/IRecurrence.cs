using System;

namespace SelraNia.Common.JobScheduler
{
    /// <summary>
    /// The repeat rule shared by a recurrence and its transferable form; Recurrence.CopyFrom and
    /// CopyTo exchange these members.
    /// </summary>
    public interface IRecurrence
    {
        TimeSpan StartTime { get; set; }
        DateTime StartDate { get; set; }
        DateTime EndDate { get; set; }
        int Occurrences { get; set; }
        int RepeatEvery { get; set; }
        bool Enabled { get; set; }
    }
}
