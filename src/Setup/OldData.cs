using System.Collections.Generic;
using EvlaRio.Core.Api;

namespace EvlaRio.Setup;

/// <summary>
/// Alle Daten einer alten Installation (Termine, Kontakte, Aufgaben) im
/// Arbeitsspeicher.
/// </summary>
internal sealed class OldData
{
    public string Profile { get; set; }
    /// <summary>
    /// Pairs in a list keep reading order and allow duplicate keys.
    /// </summary>
    public List<KeyValuePair<string, CalendarEvent>> Events { get; } = new();
    public List<KeyValuePair<string, Contact>> Contacts { get; } = new();
    public List<KeyValuePair<string, TaskEntry>> Tasks { get; } = new();
    /// <summary>
    /// Was beim Lesen schiefging bzw. mit den Sicherungsdateien los ist (zum
    /// Anzeigen, damit verstaendlich ist, warum Daten ggf. fehlen). Leer = alles i.O.
    /// </summary>
    public List<string> Problems { get; } = new();
    /// <summary>
    /// Only events, contacts and tasks count here; Problems alone still leave this empty.
    /// </summary>
    public bool Empty => Events.Count == 0 && Contacts.Count == 0 && Tasks.Count == 0;
}
