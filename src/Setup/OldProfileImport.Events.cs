/*
 * Reads one Outlook appointment, reached through late-bound COM, into a CalendarEvent, including
 * its recurrence and the changed or deleted occurrences of a series. Times come from StartUTC and
 * EndUTC. The pattern is copied into an OutlookPattern and turned into an RRULE by OutlookMapping.
 * The pattern and each exception object are released when done.
 */
using System;
using System.Runtime.InteropServices;
using EvlaRio.Core.Api;
using EvlaRio.Core.Sync;

namespace EvlaRio.Setup
{
    internal static partial class OldProfileImport
    {
        private static CalendarEvent ReadEvent(dynamic item)
        {
            // The reminder minutes count only when ReminderSet is true; otherwise Reminder stays
            // null and is left out of the JSON.
            bool reminderSet = item.ReminderSet;
            var ev = new CalendarEvent
            {
                Subject = (string)item.Subject ?? "",
                Location = (string)item.Location ?? "",
                Body = (string)item.Body ?? "",
                AllDay = (bool)item.AllDayEvent,
                Start = OutlookMapping.ToUnix((DateTime)item.StartUTC),
                End = OutlookMapping.ToUnix((DateTime)item.EndUTC),
                Busy = OutlookMapping.Busy((int)item.BusyStatus),
                Private = ((int)item.Sensitivity == 2),
                Reminder = reminderSet ? (int)item.ReminderMinutesBeforeStart : (int?)null
            };
            if (!(bool)item.IsRecurring) return ev;

            dynamic pattern = item.GetRecurrencePattern();
            try
            {
                var recurrenceType = (int)pattern.RecurrenceType;
                // Yearly patterns report their interval in months and are converted to years;
                // other types keep Outlook's value, with 0 raised to 1.
                bool yearly = recurrenceType == RecursYearly || recurrenceType == RecursYearNth;
                bool noEndDate = pattern.NoEndDate;
                // Try turns any property that cannot be read into 0, so a missing interval still
                // gives 1 and other missing values count as unset.
                var p = new OutlookPattern
                {
                    Type = recurrenceType,
                    Interval = yearly ? OutlookMapping.YearsFromOutlookInterval(
                               Try<int>(() => (int)pattern.Interval)) : Math.Max(1, Try<int>(() => (int)pattern.Interval)),
                    DayOfWeekMask = Try<int>(() => (int)pattern.DayOfWeekMask),
                    DayOfMonth = Try<int>(() => (int)pattern.DayOfMonth),
                    MonthOfYear = Try<int>(() => (int)pattern.MonthOfYear),
                    Instance = Try<int>(() => (int)pattern.Instance),
                    NoEndDate = noEndDate,
                    EndDate = noEndDate ? (DateTime?)null : ((DateTime)pattern.PatternEndDate).Date,
                    Occurrences = Try<int>(() => (int)pattern.Occurrences)
                };
                // The same local zone converts both the UNTIL time and each exception's original
                // date.
                var tz = TimeZoneInfo.Local;
                ev.Recurrence = OutlookMapping.FromOutlook(p,
                    ((DateTime)pattern.StartTime).TimeOfDay, tz);
                dynamic exceptions = pattern.Exceptions;
                int count = (int)exceptions.Count;
                // Outlook collections are indexed from 1.
                for (int i = 1; i <= count; i++)
                {
                    // An exception that fails to read is skipped, and the exception object is
                    // released either way.
                    dynamic exception = exceptions.Item(i);
                    try
                    {
                        // OriginalDate is a local wall time; it is converted to UTC in the local
                        // zone before it becomes Unix seconds.
                        long orig = OutlookMapping.ToUnix(
                            TimeZoneInfo.ConvertTimeToUtc(
                                DateTime.SpecifyKind((DateTime)exception.OriginalDate, DateTimeKind.Unspecified), tz));
                        // A deleted occurrence keeps only its original start, which identifies it
                        // within the series.
                        if ((bool)exception.Deleted)
                        {
                            ev.Exceptions.Add(new RecurrenceException { Original = orig, Deleted = true });
                            continue;
                        }
                        dynamic occurrence = exception.AppointmentItem;
                        ev.Exceptions.Add(new RecurrenceException
                        {
                            Original = orig,
                            Start = OutlookMapping.ToUnix((DateTime)occurrence.StartUTC),
                            End = OutlookMapping.ToUnix((DateTime)occurrence.EndUTC),
                            Subject = (string)occurrence.Subject ?? "",
                            Location = (string)occurrence.Location ?? "",
                            Body = (string)occurrence.Body ?? "",
                            Busy = OutlookMapping.Busy((int)occurrence.BusyStatus)
                        });
                        Marshal.ReleaseComObject(occurrence);
                    }
                    catch (Exception)
                    {
                        // defekte Ausnahme wird übersprungen
                    }
                    finally { Marshal.ReleaseComObject(exception); }
                }
            }
            finally
            {
                // Released even when reading the pattern fails, so any error still reaches the
                // caller after cleanup.
                Marshal.ReleaseComObject(pattern);
            }
            return ev;
        }
    }
}
