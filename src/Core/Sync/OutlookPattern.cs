/*
 * Holds the recurrence settings read from Outlook, so that OutlookMapping.FromOutlook can build an
 * RRULE without touching COM.
 */
using System;

namespace EvlaRio.Core.Sync
{
    /// <summary>Die Angaben eines Outlook-RecurrencePattern (OlRecurrenceType in <see cref="Type"/>).</summary>
    public sealed class OutlookPattern
    {
        public int Type { get; set; }
        public int Interval { get; set; }
        public int DayOfWeekMask { get; set; }
        public int DayOfMonth { get; set; }
        public int MonthOfYear { get; set; }
        public int Instance { get; set; }
        public int Occurrences { get; set; }
        public bool NoEndDate { get; set; }
        /// <summary>
        /// FromOutlook uses only its date part and adds the start time itself.
        /// </summary>
        public DateTime? EndDate { get; set; }
    }
}
