using System.Collections.Generic;

namespace EvlaRio.Core.Api
{
    /// <summary>Der Einrichtungszugang, mit dem die Übernahme ihren Zugang holt.</summary>
    public sealed class SetupStart
    {
        public string Token { get; set; }
    }

    /// <summary>Das Postfach, in das übernommen wird.</summary>
    public sealed class SetupMailbox
    {
        public string Address { get; set; }
    }

    /// <summary>Zugang zum Postfach für die Übernahme.</summary>
    public sealed class ImportAccess
    {
        public string Token { get; set; }
    }

    /// <summary>Eine iCalendar- oder vCard-Datei, der Inhalt in Base64.</summary>
    public sealed class ImportFile
    {
        public string Name { get; set; }
        public string Data { get; set; }
    }

    /// <summary>Antwort des Servers auf eine Portion Dateien.</summary>
    public sealed class ImportResult
    {
        public int Events { get; set; }
        public int Contacts { get; set; }
        public int Tasks { get; set; }
        public int Skipped { get; set; }
        public List<string> Problems { get; set; }
    }

    /// <summary>Ein Kalender des Postfachs; Kind „own“ ist der eigene.</summary>
    public sealed class CalendarInfo
    {
        public string Kind { get; set; }
        public string Owner { get; set; }
    }

    /// <summary>Eine Aufgabenliste des Postfachs; Kind „own“ ist die eigene.</summary>
    public sealed class TaskList
    {
        public string Kind { get; set; }
        public string Owner { get; set; }
    }
}
