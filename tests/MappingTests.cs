/*
 * Checks that OutlookMapping.FromOutlook turns Outlook recurrence values into RRULE text, and that
 * Clean trims texts, normalizes line breaks and removes duplicate addresses.
 */
using System;
using System.Collections.Generic;
using EvlaRio.Core.Api;
using EvlaRio.Core.Sync;
using Xunit;

namespace EvlaRio.Tests
{
    public class MappingTests
    {
        [Fact]
        public void FromOutlook_ergibt_RRULE()
        {
            // With a fixed offset of +1 hour, the end date 2030-03-15 at the 10:00 start time
            // becomes UNTIL 09:00Z.
            var zone = TimeZoneInfo.CreateCustomTimeZone("Test+1", TimeSpan.FromHours(1), "Test+1", "Test+1");
            var start = new TimeSpan(10, 0, 0);

            // Outlook day mask 2 | 32 is Monday and Friday, giving BYDAY=MO,FR.
            Assert.Equal("FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,FR", OutlookMapping.FromOutlook(
                new OutlookPattern { Type = 1, Interval = 2, DayOfWeekMask = 2 | 32, NoEndDate = true }, start, zone));
            // Instance 5 means the last one, so the mask 32 for Friday becomes -1FR; an interval
            // of 1 leaves INTERVAL out.
            Assert.Equal("FREQ=MONTHLY;BYDAY=-1FR;COUNT=10", OutlookMapping.FromOutlook(
                new OutlookPattern { Type = 3, Interval = 1, DayOfWeekMask = 32, Instance = 5, Occurrences = 10 }, start, zone));
            Assert.Equal("FREQ=YEARLY;BYMONTH=3;BYMONTHDAY=15;UNTIL=20300315T090000Z", OutlookMapping.FromOutlook(
                new OutlookPattern { Type = 5, Interval = OutlookMapping.YearsFromOutlookInterval(12), MonthOfYear = 3, DayOfMonth = 15,
                    EndDate = new DateTime(2030, 3, 15) }, start, zone));
            // Outlook gives yearly intervals in months: 24 becomes 2 and 12 becomes 1, as used
            // above.
            Assert.Equal(2, OutlookMapping.YearsFromOutlookInterval(24));
        }

        [Fact]
        public void Clean_bereinigt_Texte_und_Adressen()
        {
            var ev = OutlookMapping.Clean(new CalendarEvent { Subject = "  Treffen\r\n", Body = "Zeile 1\r\nZeile 2\r" });
            Assert.Equal("Treffen", ev.Subject);
            Assert.Equal("Zeile 1\nZeile 2", ev.Body);

            var contact = OutlookMapping.Clean(new Contact
            {
                DisplayName = " Erika ",
                Emails = new List<string> { " erika@muster.de", "Erika@Muster.de", "", "hans@beispiel.de" }
            });
            Assert.Equal("Erika", contact.DisplayName);
            // Addresses differing only in case and spaces count once, the empty one is dropped and
            // the order stays.
            Assert.Equal(new[] { "erika@muster.de", "hans@beispiel.de" }, contact.Emails);

            Assert.Equal("Text", OutlookMapping.Clean(new TaskEntry { Body = "Text\r\n" }).Body);
        }
    }
}
