using System;
using System.Runtime.InteropServices;

namespace EvlaRio.Setup
{
    internal static partial class OldProfileImport
    {
        private static EvlaRio.Core.Api.CalendarEvent ReadEvent(dynamic item)
        {
            bool reminderSet = item.ReminderSet;
            var ev = new EvlaRio.Core.Api.CalendarEvent
            {
                Subject = (string)item.Subject ?? "",
                Location = (string)item.Location ?? "",
                Body = (string)item.Body ?? "",
                AllDay = (bool)item.AllDayEvent,
                Start = EvlaRio.Core.Sync.OutlookMapping.ToUnix((DateTime)item.StartUTC),
                End = EvlaRio.Core.Sync.OutlookMapping.ToUnix((DateTime)item.EndUTC),
                Busy = EvlaRio.Core.Sync.OutlookMapping.Busy((int)item.BusyStatus),
                Private = ((int)item.Sensitivity == 2),
                Reminder = reminderSet ? (int)item.ReminderMinutesBeforeStart : (int?)null
            };
            if (!(bool)item.IsRecurring) return ev;

            dynamic pattern = item.GetRecurrencePattern();
            try
            {
                var pt = (int)pattern.RecurrenceType;
                bool yearly = pt == 5 || pt == 6;
                bool noEndDate = pattern.NoEndDate;
                var p = new EvlaRio.Core.Sync.OutlookPattern
                {
                    Type = pt,
                    Interval = yearly ? EvlaRio.Core.Sync.OutlookMapping.YearsFromOutlookInterval(
                               Try<int>(() => (int)pattern.Interval)) : Math.Max(1, Try<int>(() => (int)pattern.Interval)),
                    DayOfWeekMask = Try<int>(() => (int)pattern.DayOfWeekMask),
                    DayOfMonth = Try<int>(() => (int)pattern.DayOfMonth),
                    MonthOfYear = Try<int>(() => (int)pattern.MonthOfYear),
                    Instance = Try<int>(() => (int)pattern.Instance),
                    NoEndDate = noEndDate,
                    EndDate = noEndDate ? (DateTime?)null : ((DateTime)pattern.PatternEndDate).Date,
                    Occurrences = Try<int>(() => (int)pattern.Occurrences)
                };
                var tz = TimeZoneInfo.Local;
                ev.Recurrence = EvlaRio.Core.Sync.OutlookMapping.FromOutlook(p,
                    ((DateTime)pattern.StartTime).TimeOfDay, tz);
                dynamic ex = pattern.Exceptions;
                int count = (int)ex.Count;
                for (int i = 1; i <= count; i++)
                {
                    dynamic e = ex.Item(i);
                    try
                    {
                        long orig = EvlaRio.Core.Sync.OutlookMapping.ToUnix(
                            TimeZoneInfo.ConvertTimeToUtc(
                                DateTime.SpecifyKind((DateTime)e.OriginalDate, DateTimeKind.Unspecified), tz));
                        if ((bool)e.Deleted)
                        {
                            ev.Exceptions.Add(new EvlaRio.Core.Api.RecurrenceException { Original = orig, Deleted = true });
                            continue;
                        }
                        dynamic o = e.AppointmentItem;
                        ev.Exceptions.Add(new EvlaRio.Core.Api.RecurrenceException
                        {
                            Original = orig,
                            Start = EvlaRio.Core.Sync.OutlookMapping.ToUnix((DateTime)o.StartUTC),
                            End = EvlaRio.Core.Sync.OutlookMapping.ToUnix((DateTime)o.EndUTC),
                            Subject = (string)o.Subject ?? "",
                            Location = (string)o.Location ?? "",
                            Body = (string)o.Body ?? "",
                            Busy = EvlaRio.Core.Sync.OutlookMapping.Busy((int)o.BusyStatus)
                        });
                        Marshal.ReleaseComObject(o);
                    }
                    catch (Exception)
                    {
                        // defekte Ausnahme wird übersprungen
                    }
                    finally { Marshal.ReleaseComObject(e); }
                }
            }
            finally
            {
                Marshal.ReleaseComObject(pattern);
            }
            return ev;
        }
    }
}
