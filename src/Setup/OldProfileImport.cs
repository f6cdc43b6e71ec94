/*
 * Finds the Outlook profiles, other than a given one, that hold a given mail account by scanning
 * the current user's registry. It then reads that account's calendar, contacts and tasks from one
 * of those profiles through Outlook COM automation. ProfilesWith supplies the profile names, with
 * the default profile moved to the front. ReadAsync runs Read on its own STA thread and gives up
 * after a wait time. Read fills one OldData per address, recording a problem instead of failing
 * when an account's store is not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EvlaRio.Core.Api;
using EvlaRio.Core.Setup;
using Microsoft.Win32;

namespace EvlaRio.Setup
{
    /// <summary>
    /// Übernimmt Kalender, Kontakte und Aufgaben des bisherigen Outlook-Profils.
    /// </summary>
    static partial class OldProfileImport
    {
        /// <summary>Eigenschaft, in der galvavo:mail die Nummer eines Eintrags trägt.</summary>
        private const string UidProperty =
            "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/GalvavoUid/0x0000001F";

        private const int FolderCalendar = 9;
        private const int FolderContacts = 10;
        private const int FolderTasks = 13;
        private const int RecursYearly = 5;
        private const int RecursYearNth = 6;

        /// <summary>Die Profile außer dem gerade angelegten, in denen das Konto eingerichtet ist; das Standardprofil zuerst.</summary>
        public static List<string> ProfilesWith(string address, string exclude)
        {
            var found = new List<string>();
            using (var profiles = Registry.CurrentUser.OpenSubKey(OutlookProfile.ProfilesKey))
            {
                if (profiles == null) return found;
                foreach (var name in profiles.GetSubKeyNames())
                {
                    // A null exclude is compared as an empty string; both sides are trimmed and
                    // matched without regard to case.
                    if (string.Equals(name.Trim(), (exclude ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        continue;
                    using (var accounts = profiles.OpenSubKey(name + "\\9375CFF0413111d3B88A00104B2A6676"))
                    {
                        if (accounts == null) continue;
                        foreach (var key in accounts.GetSubKeyNames())
                        {
                            // The break after the first matching account keeps each profile in the
                            // list at most once.
                            using (var account = accounts.OpenSubKey(key))
                                if (account != null && OutlookProfile.IsAccount(account.GetValue, address))
                                { found.Add(name); break; }
                        }
                    }
                }
            }
            // OrderBy is stable, so only the default profile moves to the front and the others
            // keep their registry order. For example, [A, Std, B] with default Std gets keys 1, 0,
            // 1 and becomes [Std, A, B]. If there is no default, the order is unchanged.
            var standard = DefaultProfile();
            return found.OrderBy(p => string.Equals(p, standard, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();
        }

        private static string DefaultProfile()
        {
            // Yields null when the key or the value is missing, or when the value is not a string.
            using (var outlook = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook"))
                return outlook?.GetValue("DefaultProfile") as string;
        }

        /// <summary>
        /// Liest alle Konten des bisherigen Profils in einem eigenen STA-Thread.
        /// Öffnet Outlook das Profil nicht innerhalb der Wartezeit, endet die Aufgabe mit einer TimeoutException.
        /// Der Rückgabewert enthält je Konto die eingelesenen Daten und Probleme.
        /// </summary>
        public static Task<Dictionary<string, OldData>> ReadAsync(
            string profile, IList<string> addresses, TimeSpan wait)
        {
            // Carries the worker thread's result or exception over into a Task that callers can
            // await.
            var done = new TaskCompletionSource<Dictionary<string, OldData>>();
            var thread = new Thread(() =>
            {
                // On timeout this thread is not stopped. It runs on as a background thread, so it
                // does not keep the process alive, and nobody observes its result.
                try { done.TrySetResult(Read(profile, addresses)); }
                catch (Exception error) { done.TrySetException(error); }
            })
            { IsBackground = true, Name = "Outlook lesen" };
            // The apartment state must be set before Start. Outlook automation is run here on an
            // STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Races the read against the delay. Whichever finishes first decides between the data
            // and a TimeoutException.
            return Task.WhenAny(done.Task, Task.Delay(wait)).ContinueWith(t =>
            {
                if (t.Result != done.Task)
                    throw new TimeoutException("Outlook hat das bisherige Profil „" + profile +
                        "“ nicht rechtzeitig geöffnet.");
                // GetResult rethrows the worker's own exception rather than an AggregateException,
                // and that exception then faults the returned task.
                return done.Task.GetAwaiter().GetResult();
            }, TaskScheduler.Default);
        }

        private static Dictionary<string, OldData> Read(string profile, IList<string> addresses)
        {
            // Keys ignore case, so addresses that differ only in case share one entry, and the
            // later one replaces the earlier.
            var result = new Dictionary<string, OldData>(StringComparer.OrdinalIgnoreCase);
            dynamic outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application", true));
            dynamic session = null;
            try
            {
                session = outlook.GetNamespace("MAPI");
                // The arguments are the profile, no password, no profile dialog and a new session.
                session.Logon(profile, Type.Missing, false, true);
                foreach (var address in addresses)
                {
                    OldData old = new OldData { Profile = profile };
                    // The entry is stored before the lookup, so every address appears in the
                    // result even when its account is missing.
                    result[address] = old;
                    object account = StoreOf(session, address);
                    if (account == null) { old.Problems.Add("Konto " + address + " nicht gefunden"); continue; }
                    // Each callback converts one item and appends it with its key to the matching
                    // list of this address's OldData.
                    ReadFolder(account, FolderCalendar, "IPM.Appointment", address, old, (key, item) =>
                        old.Events.Add(new KeyValuePair<string, CalendarEvent>(key, ReadEvent(item))));
                    ReadFolder(account, FolderContacts, "IPM.Contact", address, old, (key, item) =>
                        old.Contacts.Add(new KeyValuePair<string, Contact>(key, ReadContact(item))));
                    ReadFolder(account, FolderTasks, "IPM.Task", address, old, (key, item) =>
                        old.Tasks.Add(new KeyValuePair<string, TaskEntry>(key, ReadTask(item))));
                    Log("Altes Profil „" + profile + "“, " + address + ": " +
                        old.Events.Count + " Termine, " + old.Contacts.Count + " Kontakte, " +
                        old.Tasks.Count + " Aufgaben" +
                        (old.Problems.Count > 0 ? " (" + string.Join("; ", old.Problems) + ")" : ""));
                }
            }
            finally
            {
                // Failures in Logoff and Quit are swallowed, so cleanup always reaches the COM
                // releases and never replaces the result or the original exception.
                try { if (session != null) session.Logoff(); } catch (Exception) { }
                try { outlook.Quit(); } catch (Exception) { }
                if (session != null) Marshal.FinalReleaseComObject(session);
                Marshal.FinalReleaseComObject(outlook);
            }
            return result;
        }
    }
}
