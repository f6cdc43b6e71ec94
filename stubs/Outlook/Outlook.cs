// Ersatz für Outlook: die Objekte, die die Übernahme über dynamic und Reflection anspricht
// (Application, NameSpace, Store, Folder, Items, Elemente, Wiederholungen).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace OutlookErsatz
{
    public sealed class Data
    {
        public string DefaultProfile { get; set; }
        public List<Profile> Profiles { get; set; } = new List<Profile>();
    }

    public sealed class Profile
    {
        public string Name { get; set; }
        public List<Store> Stores { get; set; } = new List<Store>();
    }

    /// <summary>Stores, Folders, Items, Exceptions: Count und Item(i) ab 1.</summary>
    public sealed class Collection<T>
    {
        readonly IList<T> _items;
        public Collection(IList<T> items) { _items = items; }
        public int Count => _items.Count;
        public T Item(object index) => _items[Convert.ToInt32(index) - 1];
    }

    public sealed class Application
    {
        /// <summary>
        /// The type argument is ignored here, so any namespace name works; Outlook itself only
        /// supports "MAPI".
        /// </summary>
        public NameSpace GetNamespace(string type) => new NameSpace();
        public void Quit() { }
    }

    public sealed class NameSpace
    {
        readonly List<Store> _stores = new List<Store>();

        /// <summary>
        /// Password, dialog and new-session arguments are ignored in this stub, whereas Outlook
        /// uses them.
        /// </summary>
        public void Logon(object profile, object password, object showDialog, object newSession)
        {
            var found = Ersatz.Data.Profiles.FirstOrDefault(p => string.Equals(p.Name, (string)profile, StringComparison.OrdinalIgnoreCase))
                ?? throw new COMException("Das Profil „" + profile + "“ gibt es nicht.");
            _stores.AddRange(found.Stores);
        }

        public void Logoff() => _stores.Clear();

        public Collection<Store> Stores => new Collection<Store>(_stores);

        /// <summary>
        /// Outlook treats the store ID as optional, but here a folder is found only in a store
        /// whose StoreID equals the given one.
        /// </summary>
        public Folder GetFolderFromID(string entryId, object storeId) =>
            _stores.Where(s => s.StoreID == (string)storeId).SelectMany(s => s.GetRootFolder().All()).FirstOrDefault(f => f.EntryID == entryId)
            ?? throw new COMException("Ordner nicht gefunden.");

        /// <summary>Eine Datendatei des Ersatzes ist ein Store als JSON.</summary>
        public void AddStore(object file)
        {
            // The file must already exist and hold a store as JSON; Outlook instead opens a real
            // data file and creates it if it is missing.
            var store = JsonConvert.DeserializeObject<Store>(File.ReadAllText((string)file));
            store.Prepare(Path.GetFullPath((string)file));
            _stores.Add(store);
        }

        public void RemoveStore(Folder folder) => _stores.RemoveAll(s => s.GetRootFolder() == folder);
    }

    public sealed class Store
    {
        Folder _root;
        public string DisplayName { get; set; }
        public string FilePath { get; set; } = "";
        public int ExchangeStoreType { get; set; } = 3;
        public List<Folder> Folders { get; set; } = new List<Folder>();
        /// <summary>
        /// Outlook gives store and entry IDs as long hex strings; here they are readable, built
        /// from the file path or display name.
        /// </summary>
        [JsonIgnore] public string StoreID => "S:" + (FilePath.Length > 0 ? FilePath : DisplayName);

        internal void Prepare(string file)
        {
            if (file != null) FilePath = file;
            _root = new Folder { Name = DisplayName, ChildFolders = Folders };
            _root.Prepare(@"\\" + DisplayName);
        }

        public Folder GetRootFolder() => _root;

        public Folder GetDefaultFolder(int index) =>
            _root.All().FirstOrDefault(f => f.Default == index) ?? throw new COMException("Kein Standardordner " + index + ".");
    }

    public sealed class Folder
    {
        const string HiddenProperty = "http://schemas.microsoft.com/mapi/proptag/0x10F4000B";
        public string Name { get; set; }
        public int DefaultItemType { get; set; }
        /// <summary>Die Nummer, unter der GetDefaultFolder diesen Ordner liefert (3 gelöschte Elemente, 23 Junk …).</summary>
        public int? Default { get; set; }
        public bool Hidden { get; set; }
        [JsonProperty("Items")] public List<Item> ItemList { get; set; } = new List<Item>();
        [JsonProperty("Folders")] public List<Folder> ChildFolders { get; set; } = new List<Folder>();
        [JsonIgnore] public string FolderPath { get; private set; }
        [JsonIgnore] public string EntryID { get; private set; }

        [JsonIgnore] public Collection<Folder> Folders => new Collection<Folder>(ChildFolders);
        [JsonIgnore] public Collection<Item> Items => new Collection<Item>(ItemList);
        /// <summary>
        /// Only the hidden flag can be read, and any other property throws here even if Outlook
        /// would have it set.
        /// </summary>
        [JsonIgnore] public PropertyAccessor PropertyAccessor =>
            new PropertyAccessor(Hidden ? new Dictionary<string, object> { [HiddenProperty] = true } : new Dictionary<string, object>());

        internal void Prepare(string path)
        {
            FolderPath = path;
            EntryID = "F:" + path;
            for (var i = 0; i < ItemList.Count; i++) ItemList[i].EntryID = ItemList[i].EntryID ?? path + "#" + (i + 1);
            foreach (var child in ChildFolders) child.Prepare(path + "\\" + child.Name);
        }

        internal IEnumerable<Folder> All() => new[] { this }.Concat(ChildFolders.SelectMany(c => c.All()));
    }

    public sealed class PropertyAccessor
    {
        readonly IDictionary<string, object> _values;
        public PropertyAccessor(IDictionary<string, object> values) { _values = values; }

        /// <summary>Wie Outlook: eine nicht gesetzte Eigenschaft ist ein Fehler.</summary>
        public object GetProperty(string schemaName) =>
            _values.TryGetValue(schemaName, out var value) ? value : throw new COMException("Eigenschaft nicht gesetzt: " + schemaName);
    }

    /// <summary>Termin, Kontakt oder Aufgabe; was die Daten auslassen, hat Outlooks Vorgabe.</summary>
    public sealed class Item
    {
        static readonly DateTime NoDate = new DateTime(4501, 1, 1);

        /// <summary>
        /// Every item defaults to the mail class, even appointments, contacts and tasks, unless the
        /// data set it; Outlook gives those items their own classes.
        /// </summary>
        public string MessageClass { get; set; } = "IPM.Note";
        public string EntryID { get; set; }
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
        [JsonIgnore] public PropertyAccessor PropertyAccessor => new PropertyAccessor(Properties);
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";

        // Termin
        public string Location { get; set; } = "";
        public bool AllDayEvent { get; set; }
        public DateTime StartUTC { get; set; } = NoDate;
        public DateTime EndUTC { get; set; } = NoDate;
        public int BusyStatus { get; set; } = 2;
        public int Sensitivity { get; set; }
        public bool ReminderSet { get; set; }
        public int ReminderMinutesBeforeStart { get; set; } = 15;
        public RecurrencePattern RecurrencePattern { get; set; }
        [JsonIgnore] public bool IsRecurring => RecurrencePattern != null;
        /// <summary>
        /// This stub throws for a non-recurring item, while Outlook returns a new empty pattern.
        /// </summary>
        public RecurrencePattern GetRecurrencePattern() => RecurrencePattern ?? throw new COMException("Keine Serie.");

        // Kontakt
        public string FullName { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string JobTitle { get; set; } = "";
        public string Email1Address { get; set; } = "";
        public string Email2Address { get; set; } = "";
        public string Email3Address { get; set; } = "";
        public string BusinessTelephoneNumber { get; set; } = "";
        public string MobileTelephoneNumber { get; set; } = "";
        public string HomeTelephoneNumber { get; set; } = "";
        public string BusinessFaxNumber { get; set; } = "";
        public string BusinessAddressStreet { get; set; } = "";
        public string BusinessAddressPostalCode { get; set; } = "";
        public string BusinessAddressCity { get; set; } = "";
        public string BusinessAddressCountry { get; set; } = "";
        public string WebPage { get; set; } = "";

        // Aufgabe
        public int Status { get; set; }
        public int Importance { get; set; } = 1;
        public int PercentComplete { get; set; }
        public DateTime StartDate { get; set; } = NoDate;
        public DateTime DueDate { get; set; } = NoDate;
        public DateTime ReminderTime { get; set; } = NoDate;
    }

    public sealed class RecurrencePattern
    {
        public int RecurrenceType { get; set; }
        public int Interval { get; set; } = 1;
        public int DayOfWeekMask { get; set; }
        public int DayOfMonth { get; set; }
        public int MonthOfYear { get; set; }
        public int Instance { get; set; }
        public bool NoEndDate { get; set; } = true;
        public DateTime PatternEndDate { get; set; } = new DateTime(4501, 1, 1);
        public int Occurrences { get; set; }
        /// <summary>Nur die Uhrzeit zählt: der Beginn der Termine in Ortszeit.</summary>
        public DateTime StartTime { get; set; }
        [JsonProperty("Exceptions")] public List<AppointmentException> ExceptionList { get; set; } = new List<AppointmentException>();
        [JsonIgnore] public Collection<AppointmentException> Exceptions => new Collection<AppointmentException>(ExceptionList);
    }

    /// <summary>Ein gelöschter oder geänderter Einzeltermin; OriginalDate in Ortszeit.</summary>
    public sealed class AppointmentException
    {
        public DateTime OriginalDate { get; set; }
        public bool Deleted { get; set; }
        public Item AppointmentItem { get; set; }
    }
}
