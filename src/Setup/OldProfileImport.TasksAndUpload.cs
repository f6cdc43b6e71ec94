/*
 * Turns dynamic task items from an old profile into TaskEntry records, and uploads a profile's
 * collected events, contacts and tasks to the server, returning a German one-line summary.
 * UploadAsync handles events, then contacts, then tasks, and sends every single save through Save.
 * Save records forbidden, not-found and validation errors in a shared problems list. Forbidden and
 * not-found entries get a leading "!", and a failed save followed by such an entry ends the loop
 * for that category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using EvlaRio.Core.Api;
using EvlaRio.Core.Sync;



namespace EvlaRio.Setup
{
    internal static partial class OldProfileImport
    {
        private static TaskEntry ReadTask(dynamic item)
        {
            // The dynamic members are read into typed locals first, so each one is converted once,
            // before the object is built.
            int status = item.Status;
            int importance = item.Importance;
            bool reminderSet = item.ReminderSet;
            DateTime reminderTime = item.ReminderTime;
            var task = new TaskEntry
            {
                Subject = (string)item.Subject ?? "",
                Body = (string)item.Body ?? ""
            };
            // A status outside the Statuses array falls back to index 0, so -1 becomes
            // Statuses[0].
            task.Status = TaskEntry.Statuses[status >= 0 && status < TaskEntry.Statuses.Length ? status : 0];
            // Only importance 2 gives "high" and only 0 gives "low". Every other value, 1
            // included, gives "normal".
            task.Priority = importance == 2 ? "high" : importance == 0 ? "low" : "normal";
            task.Percent = (int)item.PercentComplete;
            task.StartDate = Day((DateTime)item.StartDate);
            task.DueDate = Day((DateTime)item.DueDate);
            // A reminder is kept only when its flag is set and its time is before the NoDate
            // placeholder. It is then stored as Unix seconds.
            task.Reminder = reminderSet && reminderTime < NoDate
                ? new DateTimeOffset(reminderTime).ToUnixTimeSeconds()
                : (long?)null;
            return task;
        }

        private static string Day(DateTime d)
        {
            // Returns null for the NoDate placeholder, later dates and years before 1900. Any
            // other date becomes a "yyyy-MM-dd" string.
            if (d < NoDate && d.Year >= 1900) return d.ToString("yyyy-MM-dd");
            return null;
        }

        public static async Task<string> UploadAsync(string serverUrl, string token, string address, OldData data,
            IProgress<string> progress, CancellationToken ct, string source = null)
        {
            int events = 0, contacts = 0, tasks = 0;
            // Problems found while reading the profile come first in the list. data.Problems
            // itself is not modified.
            var problems = new List<string>(data.Problems);
            using (var client = new ApiClient(serverUrl, token, null, TimeSpan.FromSeconds(60)))
            {
                if (data.Events.Count > 0)
                {
                    try
                    {
                        List<CalendarInfo> calendars = await client.CalendarsAsync(ct);
                        // Events go to the owner of the first calendar of kind "own". If there is
                        // none, they go to the given address.
                        string own = calendars.FirstOrDefault(c => c.Kind == "own")?.Owner ?? address;
                        foreach (KeyValuePair<string, CalendarEvent> e in data.Events)
                        {
                            // The counter shows successful saves plus one, so it does not move on
                            // after a failed save.
                            progress.Report("Termine von " + address + " werden übernommen (" + (events + 1) + " von " + data.Events.Count + ") …");
                            // A validation failure skips only this item. A "!" failure stops the
                            // remaining events.
                            if (await Save(() => client.SaveEventAsync(own, e.Key, OutlookMapping.Clean(e.Value), ct), problems))
                                events++;
                            else if (problems.Count > 0 && problems[problems.Count - 1].StartsWith("!", StringComparison.Ordinal))
                                break;
                        }
                    }
                    catch (ApiException ex) when (ex.Kind == ApiErrorKind.Forbidden || ex.Kind == ApiErrorKind.NotFound)
                    {
                        // Here a forbidden or not-found error from listing the calendars ends only
                        // the event upload, and contacts and tasks still run. Other exceptions
                        // reach the caller.
                        problems.Add("Kalender: " + ex.Message);
                    }
                }
                if (data.Contacts.Count > 0)
                {
                    progress.Report("Kontakte von " + address + " werden übernommen …");
                    foreach (KeyValuePair<string, Contact> c in data.Contacts)
                    {
                        // Contacts are saved without an owner, so no list lookup is needed first.
                        if (await Save(() => client.SaveContactAsync(c.Key, OutlookMapping.Clean(c.Value), ct), problems))
                            contacts++;
                        else if (problems.Count > 0 && problems[problems.Count - 1].StartsWith("!", StringComparison.Ordinal))
                            break;
                    }
                }
                if (data.Tasks.Count > 0)
                {
                    try
                    {
                        List<TaskList> lists = await client.TaskListsAsync(ct);
                        // Tasks go to the first own list's owner, with the address as fallback, in
                        // the same way as events.
                        string own = lists.FirstOrDefault(l => l.Kind == "own")?.Owner ?? address;
                        progress.Report("Aufgaben von " + address + " werden übernommen …");
                        foreach (KeyValuePair<string, TaskEntry> t in data.Tasks)
                        {
                            if (await Save(() => client.SaveTaskAsync(own, t.Key, OutlookMapping.Clean(t.Value), ct), problems))
                                tasks++;
                            else if (problems.Count > 0 && problems[problems.Count - 1].StartsWith("!", StringComparison.Ordinal))
                                break;
                        }
                    }
                    catch (ApiException ex) when (ex.Kind == ApiErrorKind.Forbidden || ex.Kind == ApiErrorKind.NotFound)
                    {
                        problems.Add("Aufgaben: " + ex.Message);
                    }
                }
            }
            string summary = address + ": " + events + " Termine, " + contacts + " Kontakte und " + tasks + " Aufgaben "
                + (source ?? "aus dem Profil „" + data.Profile + "“") + " übernommen";
            // The returned text shows at most three distinct problems with the "!" removed, while
            // the log gets all of them.
            List<string> shown = problems.Select(p => p.TrimStart('!')).Distinct().Take(3).ToList();
            Log(summary + (problems.Count > 0 ? " – " + string.Join("; ", problems.Select(p => p.TrimStart('!')).Distinct()) : ""));
            return summary + (shown.Count > 0 ? " (" + string.Join("; ", shown) + ")" : "") + ".";
        }

        /// <summary>
        /// The save result is discarded. ApiException kinds other than the three handled ones, and
        /// any other exception, reach UploadAsync's caller.
        /// </summary>
        private static async Task<bool> Save<T>(Func<Task<T>> save, List<string> problems)
        {
            try
            {
                await save().ConfigureAwait(false);
                return true;
            }
            catch (ApiException ex) when (ex.Kind == ApiErrorKind.Forbidden || ex.Kind == ApiErrorKind.NotFound)
            {
                // The "!" tells UploadAsync to stop the current category.
                problems.Add("!" + ex.Message);
                return false;
            }
            catch (ApiException ex) when (ex.Kind == ApiErrorKind.Validation)
            {
                problems.Add(ex.Message);
                return false;
            }
        }

        /// <summary>Outlook-Erfahrungswert: ein leeres Termin- oder Erledigungsdatum steht auf 01.01.4501.</summary>
        private static readonly DateTime NoDate = new DateTime(4501, 1, 1);

        /// <summary>
        /// Defaults to a no-op. Assign a delegate to receive the upload summaries.
        /// </summary>
        public static Action<string> Log = _ => { };
    }
}
