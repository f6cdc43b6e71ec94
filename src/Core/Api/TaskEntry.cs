namespace EvlaRio.Core.Api
{
    /// <summary>Eine Aufgabe. Datumsangaben als yyyy-MM-dd, die Erinnerung in Unix-Sekunden.</summary>
    public sealed class TaskEntry
    {
        /// <summary>Die Zustände in der Reihenfolge von Outlooks OlTaskStatus (0–4).</summary>
        public static readonly string[] Statuses = { "not-started", "in-progress", "completed", "waiting", "deferred" };

        public string Subject { get; set; }
        public string Body { get; set; }
        public string Status { get; set; }
        public string Priority { get; set; }
        public int Percent { get; set; }
        public string StartDate { get; set; }
        public string DueDate { get; set; }
        public long? Reminder { get; set; }
    }
}
