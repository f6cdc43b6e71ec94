/*
 * Reads folders and their contents out of an Outlook profile through Outlook's COM automation
 * model, using late binding via dynamic. Scan and Read each open a MAPI session through Session,
 * may attach a PST data file first, and detach it afterwards only if they attached it themselves.
 * Scan walks each store's folder tree with Walk and marks a preselection via Suggest. Read fetches
 * the chosen folders by EntryID and StoreID and hands them to OldProfileImport.ReadAny. Sta runs
 * such work on its own STA thread with a timeout, and smaller helpers detect, list and close
 * Outlook.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EvlaRio.Core.Setup;
using EvlaRio.Setup;
using Microsoft.Win32;

namespace EvlaRio.Uebernahme
{
    /// <summary>Lesen aus dem alten Outlook-Profil – im Hintergrund und nur auf ausdrückliche Bitte.</summary>
    internal static class OutlookSources
    {
        /// <summary>MAPI-Merkzeichen „unsichtbar".</summary>
        private const string HiddenProperty = "http://schemas.microsoft.com/mapi/proptag/0x10F4000B";
        /// <summary>
        /// Indices passed to store.GetDefaultFolder in Scan; the folders they yield go into the
        /// skip set, so Walk leaves them and everything below them out.
        /// </summary>
        private const int FolderDeleted = 3, FolderJunk = 23, FolderConflicts = 19, FolderSyncIssues = 20, FolderLocalFailures = 21, FolderServerFailures = 22;
        /// <summary>
        /// Compared with store.ExchangeStoreType: a store reporting this value is skipped, while a
        /// store whose property can't be read gets -1 and is kept.
        /// </summary>
        private const int StorePublicFolders = 2;
        /// <summary>
        /// Recursion limit for Walk: the root's children are depth 0, and children are still listed
        /// at depth 8, so nine levels below the root appear.
        /// </summary>
        private const int MaxDepth = 8;
        /// <summary>
        /// Display name of a store that Scan skips when no data file is given; it is compared after
        /// trimming, ignoring case.
        /// </summary>
        private const string GalvavoStoreName = "EvlaRio";

        public static bool OutlookInstalled()
        {
            // Only checks whether the ProgID is registered and does not start Outlook; any
            // exception from the lookup counts as not installed.
            try { return Type.GetTypeFromProgID("Outlook.Application", false) != null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Matches by process name only, so any process named OUTLOOK counts.
        /// </summary>
        public static bool OutlookRunning() => Process.GetProcessesByName("OUTLOOK").Length > 0;

        /// <summary>Outlooks Beenden verlangen – die Datendateien sind danach nicht mehr gesperrt.</summary>
        public static void QuitOutlook()
        {
            // The COM call runs on a separate STA background thread so that a hanging Quit can be
            // abandoned after the join timeout; if no instance is running, GetActiveObject throws
            // and the error is only logged.
            var quitter = new Thread(() =>
            {
                try
                {
                    var running = Marshal.GetActiveObject("Outlook.Application");
                    ((dynamic)running).Quit();
                    // Drops all runtime references to the running instance, so this application
                    // holds none afterwards.
                    Marshal.FinalReleaseComObject(running);
                    OldProfileImport.Log("Outlook beendet (Quit)");
                }
                catch (Exception e) { OldProfileImport.Log("Outlook Quit: " + e.Message); }
            }) { IsBackground = true };
            quitter.SetApartmentState(ApartmentState.STA);
            quitter.Start();
            // Waits at most 20 seconds; because the thread is a background thread, a stuck Quit
            // does not keep the application from exiting.
            quitter.Join(TimeSpan.FromSeconds(20));
            // As a second attempt, every OUTLOOK process that still has a main window is asked to
            // close it; errors, such as from a process that has already exited, are ignored.
            foreach (var process in Process.GetProcessesByName("OUTLOOK"))
            {
                try { if (process.MainWindowHandle != IntPtr.Zero) process.CloseMainWindow(); }
                catch (Exception) { }
            }
        }

        /// <summary>Vorhandene Outlook-Profile (Registrierung) – die gemerkte Standardeinstellung an die Spitze.</summary>
        public static List<string> Profiles()
        {
            // If the profiles key is missing, the list stays empty.
            var names = new List<string>();
            using (var key = Registry.CurrentUser.OpenSubKey(OutlookProfile.ProfilesKey))
                if (key != null) names.AddRange(key.GetSubKeyNames());
            string preferred;
            // Stays null when the key or the value is missing, and then no profile matches it.
            using (var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\16.0\\Outlook"))
                preferred = key?.GetValue("DefaultProfile") as string;
            // Sorting on the negated match puts the default first, because false orders before
            // true, and the rest alphabetically ignoring case; e.g. with preferred "Work" and
            // profiles "alt", "Work", "Beta", the result is Work, alt, Beta.
            return names.OrderBy(p => !string.Equals(p, preferred, StringComparison.OrdinalIgnoreCase))
                        .ThenBy(p => p, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Die Arbeit auf einem eigenen STA-Thread, mit Zeitlimit.</summary>
        public static Task<T> Sta<T>(Func<T> work, TimeSpan wait, string what)
        {
            // The thread completes this source with the result or with work's exception, and both
            // reach the returned task.
            var done = new TaskCompletionSource<T>();
            var sta = new Thread(() => { try { done.TrySetResult(work()); } catch (Exception e) { done.TrySetException(e); } })
            { IsBackground = true, Name = "Outlook lesen" };
            sta.SetApartmentState(ApartmentState.STA);
            sta.Start();
            // Races the work against a delay. On timeout the STA thread is not stopped: it keeps
            // running, and a late result is never observed.
            return Task.WhenAny(done.Task, Task.Delay(wait)).ContinueWith(t =>
            {
                if (!ReferenceEquals(t.Result, done.Task))
                    throw new TimeoutException($"Outlook hat nicht rechtzeitig geantwortet ({what}). Bitte Outlook einmal öffnen, eventuelle Fragen beantworten, schließen und es erneut versuchen.");
                // GetResult rethrows the work's own exception rather than an AggregateException.
                return done.Task.GetAwaiter().GetResult();
            }, TaskScheduler.Default);
        }

        /// <summary>Liest die Ordner eines Profils. Ist <paramref name="pstFile"/> gesetzt, wird die
        /// Datendatei angehängt und nur sie gelesen.</summary>
        public static List<SourceFolder> Scan(string profile, string pstFile, string mailbox)
        {
            // Filled inside the session callback; Suggest and the log run only after Session has
            // logged off and quit Outlook.
            var result = new List<SourceFolder>();
            Session(profile, ns =>
            {
                // attached stays null when the file is already in the profile, so the finally
                // block leaves that store in place.
                string attached = pstFile != null ? (string)AttachPst(ns, pstFile) : null;
                try
                {
                    var stores = ns.Stores;
                    var storeCount = (int)stores.Count;
                    // Outlook collections are 1-based, hence the loop from 1 to Count.
                    for (var si = 1; si <= storeCount; si++)
                    {
                        dynamic store = stores.Item(si);
                        // A COM error within one store is logged and the loop moves on to the next
                        // store; the store is released either way.
                        try
                        {
                            // Mit Datendatei nur deren Store; nie öffentliche Ordner (olStorePublicFolders)
                            // und ohne Datendatei nicht das EVLARIO-Konto selbst.
                            if (pstFile != null && !SameFile(FilePath(store), pstFile)) continue;
                            if (Try<int>(() => (int)store.ExchangeStoreType, -1) == StorePublicFolders) continue;
                            // A store whose name can't be read gets the fallback label and is
                            // still scanned.
                            var name = Try<string>(() => (string)store.DisplayName, "Datendatei");
                            if (pstFile == null && string.Equals(name.Trim(), GalvavoStoreName, StringComparison.OrdinalIgnoreCase)) continue;
                            // Read later needs this StoreID together with each folder's EntryID
                            // for GetFolderFromID; if it can't be read, the whole store is skipped
                            // through the COMException handler.
                            string storeId = (string)store.StoreID;
                            // A default folder the store doesn't have yields null and is simply
                            // not added.
                            var special = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var index in new[] { FolderDeleted, FolderJunk, FolderConflicts, FolderSyncIssues, FolderLocalFailures, FolderServerFailures })
                            {
                                var id = Try<string>(() => (string)store.GetDefaultFolder(index).EntryID, null);
                                if (id != null) special.Add(id);
                            }
                            // Every listed folder is stamped with its profile, data file, store
                            // name and store ID.
                            Walk((object)store.GetRootFolder(), 0, special, folder =>
                            {
                                folder.Profile = profile;
                                folder.PstFile = pstFile;
                                folder.Store = name;
                                folder.StoreId = storeId;
                                result.Add(folder);
                            });
                        }
                        catch (COMException e) { OldProfileImport.Log("Datendatei in „" + profile + "“ nicht lesbar: " + e.Message); }
                        finally { Marshal.ReleaseComObject(store); }
                    }
                }
                finally { if (attached != null) DetachPst(ns, pstFile); }
            });
            Suggest(result, mailbox);
            OldProfileImport.Log("Profil „" + profile + "“" + (pstFile != null ? " mit " + pstFile : "") + ": " +
                result.Count + " Ordner (" + string.Join("; ", result.Select(f => f.Path + " " + f.Count)) + ")");
            return result;
        }

        /// <summary>Was in der Vorauswahl stehen darf: mit Inhalt, ohne die „Vorgeschlagene Kontakte“-Ordner.
        /// Gibt es Ordner aus dem Postfach, nur diese und alles aus einer Datendatei.</summary>
        public static void Suggest(List<SourceFolder> folders, string mailbox)
        {
            // Empty folders and suggested-contacts folders, under German or English naming, are
            // never preselected.
            bool Noise(SourceFolder f) => f.Count == 0
                || f.Path.IndexOf("Vorgeschlagene Kontakte", StringComparison.OrdinalIgnoreCase) >= 0
                || f.Path.IndexOf("Suggested Contacts", StringComparison.OrdinalIgnoreCase) >= 0;
            // Mailbox folders are those not from an attached data file whose store name contains
            // the mailbox text; a null or empty mailbox leaves this list empty.
            var primary = folders
                .Where(f => f.PstFile == null && !string.IsNullOrEmpty(mailbox) && f.Store.IndexOf(mailbox, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            // Example: mailbox "Postfach A" with stores "Postfach A" and "Archiv", neither from a
            // PST, suggests only the non-empty folders of "Postfach A". If no store matches, every
            // non-empty, non-noise folder is suggested.
            foreach (var folder in folders)
                folder.Suggested = !Noise(folder) && (primary.Count == 0 || primary.Contains(folder) || folder.PstFile != null);
        }

        /// <summary>Liest die angekreuzten Ordner aus ihrem Profil heraus.</summary>
        public static OldData Read(string profile, string pstFile, IList<SourceFolder> folders, string mailbox, IProgress<string> progress)
        {
            // Problems collects per-folder COM failures instead of aborting the whole read.
            var data = new OldData { Profile = profile };
            Session(profile, ns =>
            {
                string attached = pstFile != null ? (string)AttachPst(ns, pstFile) : null;
                try
                {
                    foreach (var folder in folders)
                    {
                        // progress must not be null, since it is reported before each folder.
                        progress.Report("Outlook-Ordner „" + folder.Path + "“ wird gelesen …");
                        object handle = null;
                        try
                        {
                            // Uses the IDs captured by Scan; if they no longer resolve, the
                            // COMException is recorded in Problems and the next folder is read.
                            handle = ns.GetFolderFromID(folder.EntryId, folder.StoreId);
                            // ReadAny fills data, and its return value is used only for the log
                            // line.
                            var read = OldProfileImport.ReadAny(handle, folder.Kind, mailbox, data);
                            OldProfileImport.Log("Gelesen: " + folder.Path + " (" + folder.Store + "): " + read + " " + folder.KindText);
                        }
                        catch (COMException e) { data.Problems.Add("Ordner „" + folder.Path + "“ nicht lesbar: " + e.Message); }
                        finally { if (handle != null) Marshal.ReleaseComObject(handle); }
                    }
                }
                finally { if (attached != null) DetachPst(ns, pstFile); }
            });
            return data;
        }

        /// <summary>Der Ordnerbaum unter einem Stammordner, bis zu acht Ebenen tief. Sonderordner und
        /// versteckte Ordner bleiben draußen.</summary>
        private static void Walk(object folderObject, int depth, ISet<string> skip, Action<SourceFolder> add)
        {
            dynamic folder = folderObject;
            var sub = folder.Folders;
            var count = (int)sub.Count;
            for (var si = 1; si <= count; si++)
            {
                // The child is released in finally, also after continue or an exception.
                dynamic child = sub.Item(si);
                try
                {
                    // A COMException for this child, e.g. while reading EntryID, silently drops it
                    // and its whole subtree.
                    var id = (string)child.EntryID;
                    // Skipped or hidden folders are neither listed nor descended into.
                    if (skip.Contains(id) || (bool)Hidden(child)) continue;
                    int kind = Try<int>(() => (int)child.DefaultItemType, 0);
                    // Only DefaultItemType values 1 to 3 are listed; a folder of another type, or
                    // one whose type can't be read (0), is still descended into.
                    if (kind >= 1 && kind <= 3)
                        add(new SourceFolder { EntryId = id, Kind = kind, Path = (string)PathOf(child), Count = Try<int>(() => (int)child.Items.Count, 0) });
                    if (depth < MaxDepth) Walk(child, depth + 1, skip, add);
                }
                catch (COMException) { }
                finally { Marshal.ReleaseComObject(child); }
            }
        }

        private static string PathOf(dynamic folder)
        {
            string path = Try<string>(() => (string)folder.FolderPath, null);
            if (string.IsNullOrEmpty(path)) return Try<string>(() => (string)folder.Name, "Ordner");
            // Drops the leading store part; e.g. "\\Store\Posteingang\Alt" becomes "Posteingang ›
            // Alt", while "\\Store" alone has no other parts and DefaultIfEmpty keeps "Store".
            var parts = path.TrimStart('\\').Split('\\');
            return string.Join(" › ", parts.Skip(1).DefaultIfEmpty(parts[0]));
        }

        /// <summary>Outlooks Merkzeichen „versteckter Ordner", über das MAPI-Merkzeichen.</summary>
        private static bool Hidden(dynamic folder)
        {
            // Any failure, such as the property not being set, counts as not hidden.
            try { return (bool)folder.PropertyAccessor.GetProperty(HiddenProperty); }
            catch (Exception) { return false; }
        }

        private static string FilePath(dynamic store)
        {
            // Stores without a file path give null, which SameFile treats as no match.
            return Try<string>(() => (string)store.FilePath, null);
        }

        /// <summary>Die Datei ist schon im Profil? – Pfade vergleichen (absolut, ohne Groß-/Kleinschrift),
        /// nicht den Namen: derselbe Name kann an zwei Stellen liegen.</summary>
        private static bool SameFile(string a, string b)
        {
            // Empty paths never match.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // GetFullPath resolves relative parts, so "C:\a\..\b.pst" equals "c:\B.PST"; if either
            // path is invalid, the raw strings are compared instead.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>Hängt die Datei an den (aktuellen) Namensraum an, wenn sie nicht ohnehin schon in einem
        /// der Stores steckt (dann Vorsicht: <c>RemoveStore</c> würde sie ja wieder aushängen).
        /// Rückgabe: welchen Pfad man beim Abhängen nennen soll – oder <c>null</c>, wenn das des Aufrufers
        /// eigene Sache ist.</summary>
        private static string AttachPst(dynamic ns, string file)
        {
            var stores = ns.Stores;
            var storeCount = (int)stores.Count;
            for (var si = 1; si <= storeCount; si++)
            {
                dynamic store = stores.Item(si);
                // Returning null here tells the caller not to detach a store the profile already
                // had.
                if (SameFile(FilePath(store), file)) return null;
            }
            // Existence is only checked when the file actually has to be attached.
            if (!File.Exists(file)) throw new FileNotFoundException("Die Datei „" + file + "“ gibt es nicht mehr.");
            ns.AddStore(file);
            OldProfileImport.Log("PST angehängt: " + file);
            return file;
        }

        private static void DetachPst(dynamic ns, string file)
        {
            try
            {
                var stores = ns.Stores;
                var storeCount = (int)stores.Count;
                for (var si = 1; si <= storeCount; si++)
                {
                    dynamic store = stores.Item(si);
                    if (!SameFile(FilePath(store), file)) continue;
                    // RemoveStore takes the store's root folder, and only the first store with a
                    // matching path is removed.
                    ns.RemoveStore(store.GetRootFolder());
                    OldProfileImport.Log("PST abgehängt: " + file);
                    return;
                }
            }
            catch (Exception e) { OldProfileImport.Log("PST abhängen: " + e.Message); }
        }

        /// <summary>Namensraum öffnen, die Arbeit tun, abmelden und beenden – auf demselben STA-Thread.</summary>
        private static void Session(string profile, Action<dynamic> work)
        {
            // Creates a new Outlook.Application instance and throws if the ProgID is not
            // registered, since the second argument is true.
            var app = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application", true));
            dynamic ns = null;
            try
            {
                ns = ((dynamic)app).GetNamespace("MAPI");
                // Arguments: profile name, no password, no logon dialog, new session.
                ns.Logon(profile, Type.Missing, false, true);
                work(ns);
            }
            finally
            {
                // Logoff and Quit are each guarded, so a failure in one still lets the COM objects
                // be released.
                try { if (ns != null) ns.Logoff(); } catch (Exception) { }
                try { ((dynamic)app).Quit(); } catch (Exception) { }
                if (ns != null) Marshal.FinalReleaseComObject(ns);
                Marshal.FinalReleaseComObject(app);
            }
        }

        /// <summary>
        /// Catches every exception, not only COM errors, so a member missing on a late-bound object
        /// also yields the fallback.
        /// </summary>
        private static T Try<T>(Func<T> read, T fallback)
        {
            try { return read(); }
            catch (Exception) { return fallback; }
        }
    }
}
