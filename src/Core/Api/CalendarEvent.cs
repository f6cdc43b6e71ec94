using System.Collections.Generic;

namespace EvlaRio.Core.Api
{
    /// <summary>Ein Termin, wie ihn der Server speichert. Zeiten in Unix-Sekunden (UTC).</summary>
    public sealed class CalendarEvent
    {
        public string Subject { get; set; }
        public string Location { get; set; }
        public string Body { get; set; }
        public bool AllDay { get; set; }
        public bool Private { get; set; }
        public bool Busy { get; set; }
        public long Start { get; set; }
        public long End { get; set; }
        /// <summary>Erinnerung in Minuten vor Beginn; <c>null</c> = keine.</summary>
        public int? Reminder { get; set; }
        /// <summary>Wiederholung als RRULE nach RFC 5545; <c>null</c> = einmaliger Termin.</summary>
        public string Recurrence { get; set; }
        public List<RecurrenceException> Exceptions { get; set; } = new List<RecurrenceException>();
    }

    /// <summary>Ein gelöschter oder verschobener Einzeltermin einer Serie.</summary>
    public sealed class RecurrenceException
    {
        /// <summary>Ursprünglicher Beginn des Einzeltermins (Unix-Sekunden).</summary>
        public long Original { get; set; }
        public bool Deleted { get; set; }
        public long? Start { get; set; }
        public long? End { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string Body { get; set; }
        public bool? Busy { get; set; }
    }
}
