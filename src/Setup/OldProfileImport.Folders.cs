/*
 * Walks Outlook folders through late-bound COM and collects their appointments, contacts and tasks
 * into an OldData, keyed by address and EntryID. ReadAny or ReadFolder hand a folder to ReadItems.
 * ReadItems keeps only items whose MessageClass starts with the wanted class and that have no
 * value in UidProperty, then calls the given add action, which reads the item before ReadItems
 * releases it. StoreOf finds the mailbox store for an address. Read errors on single items are
 * noted in data.Problems, five at most, and do not stop the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using EvlaRio.Core.Api;

namespace EvlaRio.Setup
{
    // Liest Termine, Kontakte und Aufgaben aus den Outlook-Postfaechern.
    //
    // Alle COM-Elemente werden dynamisch angesprochen - die Installations-
    // pakete kompilieren ohne Interop-Referenzen.
    internal static partial class OldProfileImport
    {
        // Postfach zu einer Adresse: Zustellspeicher des passenden Kontos;
        // gibt es nur ein Konto, ersatzweise der Standardspeicher
        static object StoreOf(object ns, string address)
        {
            // Accounts are compared by SMTP address or user name, trimmed and ignoring case; an
            // account whose properties cannot be read matches neither.
            dynamic accounts = ((dynamic)ns).Accounts;
            int count = accounts.Count;
            for (int i = 1; i <= count; i++)
            {
                dynamic account = accounts.Item(i);
                string smtp = null;
                string user = null;
                try
                {
                    smtp = (string)account.SmtpAddress;
                    user = (string)account.UserName;
                }
                catch (COMException) { }
                if (!string.Equals((smtp ?? "").Trim(), address, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals((user ?? "").Trim(), address, StringComparison.OrdinalIgnoreCase))
                    continue;
                // If the matching account has no readable delivery store, the loop stops and only
                // the single-account fallback below remains.
                try { return account.DeliveryStore; }
                catch (COMException) { break; }
            }
            // With zero or several accounts and no match the result is null; with exactly one
            // account its default store is used.
            if (count != 1)
                return null;
            return ((dynamic)ns).DefaultStore;
        }

        // Liest die Elemente eines Ordners des angegebenen Typs
        // (1 Termine, 2 Kontakte, 3 Aufgaben) und liefert die Zahl der
        // neu hinzugekommenen Eintraege
        public static int ReadAny(object folder, int itemType, string address, OldData data)
        {
            // The result is the growth of all three lists, so an unknown itemType or an empty
            // folder returns 0.
            int before = data.Events.Count + data.Contacts.Count + data.Tasks.Count;
            switch (itemType)
            {
                case 1:
                    ReadItems(folder, "IPM.Appointment", address, data, (key, item) =>
                        data.Events.Add(new KeyValuePair<string, CalendarEvent>(key, ReadEvent(item))));
                    break;
                case 2:
                    ReadItems(folder, "IPM.Contact", address, data, (key, item) =>
                        data.Contacts.Add(new KeyValuePair<string, Contact>(key, ReadContact(item))));
                    break;
                case 3:
                    ReadItems(folder, "IPM.Task", address, data, (key, item) =>
                        data.Tasks.Add(new KeyValuePair<string, TaskEntry>(key, ReadTask(item))));
                    break;
            }
            return data.Events.Count + data.Contacts.Count + data.Tasks.Count - before;
        }

        static void ReadFolder(object storeObject, int kind, string messageClass, string address,
            OldData data, Action<string, object> add)
        {
            object folder;
            // Fetches the default folder of the given kind from the store; a COMException means
            // nothing is read.
            try { folder = storeObject.GetType().InvokeMember("GetDefaultFolder", BindingFlags.InvokeMethod, null, storeObject, new object[] { kind }); }
            catch (COMException) { return; }
            ReadItems(folder, messageClass, address, data, add);
        }

        static void ReadItems(object folderObject, string messageClass, string address,
            OldData data, Action<string, object> add)
        {
            object items = folderObject.GetType().InvokeMember("Items",
                BindingFlags.GetProperty, null, folderObject, null);
            int count = (int)items.GetType().InvokeMember("Count",
                BindingFlags.GetProperty, null, items, null);
            // nur Elemente der gesuchten MessageClass uebernehmen
            for (int i = 1; i <= count; i++)
            {
                object item = null;
                try
                {
                    item = items.GetType().InvokeMember("Item",
                        BindingFlags.InvokeMethod, null, items, new object[] { i });
                    string itemClass = (string)item.GetType().InvokeMember("MessageClass",
                        BindingFlags.GetProperty, null, item, null);
                    // This is a prefix match, so classes that extend the wanted one with a suffix
                    // are read as well.
                    if (itemClass == null || !itemClass.StartsWith(messageClass, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Elemente mit gesetzter UID-Eigenschaft ueberspringen
                    if (HasGalvavoUid(item))
                        continue;
                    string entryId = (string)item.GetType().InvokeMember("EntryID",
                        BindingFlags.GetProperty, null, item, null);
                    // The add action must finish reading the item here, because the finally block
                    // releases it right after.
                    add(Key(address, entryId), item);
                }
                catch (Exception ex)
                {
                    // Only the first five problems are kept; later failures are skipped without a
                    // note.
                    if (data.Problems.Count < 5)
                        data.Problems.Add("Element nicht lesbar: " + ex.Message);
                }
                finally
                {
                    if (item != null)
                        Marshal.ReleaseComObject(item);
                }
            }
        }

        static bool HasGalvavoUid(object item)
        {
            try
            {
                object accessor = item.GetType().InvokeMember("PropertyAccessor",
                    BindingFlags.GetProperty, null, item, null);
                // Any non-empty string counts as set; an error while reading counts as unset.
                return !string.IsNullOrEmpty((string)accessor.GetType().InvokeMember("GetProperty",
                    BindingFlags.InvokeMethod, null, accessor,
                    new object[] { UidProperty }));
            }
            catch (Exception) { return false; }
        }

        // Stabiler Schluessel aus Adresse und EntryID
        public static string Key(string address, string entryId)
        {
            // Hashes the lowercased address, a bar and the EntryID with SHA-1 into 40 hex digits
            // placed between alt- and @outlook. The same item of the same mailbox always gets the
            // same key, so a second save replaces the first.
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(address.ToLowerInvariant() + "|" + entryId));
                return "alt-" + string.Concat(hash.Select(b => b.ToString("x2"))) + "@outlook";
            }
        }

        static T Try<T>(Func<T> read)
        {
            // Any exception yields the type's default, which is 0 for int.
            try { return read(); } catch (Exception) { return default(T); }
        }
    }
}
