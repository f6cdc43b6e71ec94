/*
 * Converts values read from Outlook into the shapes the server expects: Unix seconds, a busy flag,
 * a yearly interval in years, and an RRULE string built from an OutlookPattern. The Clean
 * overloads change the passed object in place and return it. They normalize line ends and outer
 * whitespace in text fields through Text, and for contacts they also tidy the list of addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvlaRio.Core.Api;

namespace EvlaRio.Core.Sync
{
    /// <summary>Übersetzt Outlooks Angaben in die des Servers.</summary>
    public static class OutlookMapping
    {
        /// <summary>
        /// Indexed by bit position in Outlook's day mask: bit 0 is Sunday and bit 6 is Saturday.
        /// </summary>
        static readonly string[] Days = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

        /// <summary>Unix-Sekunden; ohne Angabe der Art gilt die Zeit als UTC (so liefert Outlook …UTC).</summary>
        public static long ToUnix(DateTime time)
        {
            // Otherwise ToUniversalTime would take an Unspecified value as local time and shift it
            // by the local offset.
            if (time.Kind == DateTimeKind.Unspecified) time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
            return new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeSeconds();
        }

        /// <summary>Nur olFree (0) ist frei.</summary>
        public static bool Busy(int busyStatus) => busyStatus != 0;

        /// <summary>Outlook nennt den jährlichen Abstand in Monaten.</summary>
        public static int YearsFromOutlookInterval(int months) => Math.Max(1, months / 12);

        /// <summary>Das Outlook-Muster als RRULE (RFC 5545).</summary>
        public static string FromOutlook(OutlookPattern pattern, TimeSpan startTime, TimeZoneInfo zone)
        {
            var rule = new List<string>();
            // Types 0 and 1 are daily and weekly, 2 and 3 are both monthly, and any other value,
            // including 5 and 6, is treated as yearly.
            switch (pattern.Type)
            {
                case 0: rule.Add("FREQ=DAILY"); break;
                case 1: rule.Add("FREQ=WEEKLY"); break;
                case 2:
                case 3: rule.Add("FREQ=MONTHLY"); break;
                default: rule.Add("FREQ=YEARLY"); break;
            }
            // INTERVAL=1 is the RRULE default and is left out.
            if (pattern.Interval > 1) rule.Add("INTERVAL=" + pattern.Interval);
            if (pattern.Type == 5 || pattern.Type == 6) rule.Add("BYMONTH=" + pattern.MonthOfYear);
            // Example: a mask of 62 sets bits 1 to 5 and yields MO,TU,WE,TH,FR.
            var days = Enumerable.Range(0, 7).Where(d => (pattern.DayOfWeekMask & (1 << d)) != 0).Select(d => Days[d]).ToList();
            // Outlook's instance 5 becomes -1, which RRULE counts from the end, so it selects the
            // last matching day.
            var instance = pattern.Instance == 5 ? -1 : pattern.Instance;
            // Example: type 3, instance 2 and mask 62 give
            // FREQ=MONTHLY;BYDAY=MO,TU,WE,TH,FR;BYSETPOS=2, while a single day such as mask 2
            // gives BYDAY=2MO; type 0 adds no BY part.
            switch (pattern.Type)
            {
                case 1: rule.Add("BYDAY=" + string.Join(",", days)); break;
                case 2:
                case 5: rule.Add("BYMONTHDAY=" + pattern.DayOfMonth); break;
                case 3:
                case 6:
                    // Mehrere Tage („der zweite Werktag“) zählen zusammen: BYSETPOS.
                    if (days.Count == 1) rule.Add("BYDAY=" + instance + days[0]);
                    else rule.Add("BYDAY=" + string.Join(",", days) + ";BYSETPOS=" + instance);
                    break;
            }
            // An end date takes priority over a count; COUNT is added only when there is no end
            // date, NoEndDate is false and Occurrences is positive.
            if (pattern.EndDate.HasValue)
            {
                // UNTIL is the last day at the series' start time in the given zone, converted to
                // UTC, so the final occurrence still falls within the rule.
                var end = DateTime.SpecifyKind(pattern.EndDate.Value.Date + startTime, DateTimeKind.Unspecified);
                rule.Add("UNTIL=" + TimeZoneInfo.ConvertTimeToUtc(end, zone).ToString("yyyyMMdd'T'HHmmss'Z'"));
            }
            else if (!pattern.NoEndDate && pattern.Occurrences > 0)
                rule.Add("COUNT=" + pattern.Occurrences);
            return string.Join(";", rule);
        }

        /// <summary>Der Termin, bereit für den Server.</summary>
        public static CalendarEvent Clean(CalendarEvent ev)
        {
            ev.Subject = Text(ev.Subject);
            ev.Location = Text(ev.Location);
            ev.Body = Text(ev.Body);
            // Exceptions must not be null here; the property starts as an empty list.
            foreach (var ex in ev.Exceptions)
            {
                ex.Subject = Text(ex.Subject);
                ex.Location = Text(ex.Location);
                ex.Body = Text(ex.Body);
            }
            return ev;
        }

        /// <summary>Der Kontakt, bereit für den Server: Adressen ohne Leere und Doppelte.</summary>
        public static Contact Clean(Contact contact)
        {
            contact.DisplayName = Text(contact.DisplayName);
            contact.FirstName = Text(contact.FirstName);
            contact.LastName = Text(contact.LastName);
            contact.Company = Text(contact.Company);
            contact.JobTitle = Text(contact.JobTitle);
            contact.Street = Text(contact.Street);
            contact.Zip = Text(contact.Zip);
            contact.City = Text(contact.City);
            contact.Country = Text(contact.Country);
            contact.Website = Text(contact.Website);
            contact.Notes = Text(contact.Notes);
            if (contact.Phones != null)
            {
                contact.Phones.Business = Text(contact.Phones.Business);
                contact.Phones.Mobile = Text(contact.Phones.Mobile);
                contact.Phones.Home = Text(contact.Phones.Home);
                contact.Phones.Fax = Text(contact.Phones.Fax);
            }
            // Trims each address, drops empty ones and removes case-insensitive duplicates,
            // keeping the first: " A@x ", "a@x" and "" give ["A@x"].
            contact.Emails = (contact.Emails ?? new List<string>()).Select(a => (a ?? "").Trim())
                .Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return contact;
        }

        /// <summary>Die Aufgabe, bereit für den Server.</summary>
        public static TaskEntry Clean(TaskEntry task)
        {
            task.Subject = Text(task.Subject);
            task.Body = Text(task.Body);
            return task;
        }

        /// <summary>Zeilenenden \n, ohne Leerraum an den Enden.</summary>
        static string Text(string text) => text?.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
    }
}
