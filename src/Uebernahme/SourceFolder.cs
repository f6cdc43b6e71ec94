/*
 * Describes one source folder by its store identifiers, item kind and item count, and formats it
 * as a single display line.
 */
namespace EvlaRio.Uebernahme {
    sealed class SourceFolder {
        public string Profile, PstFile, Store, StoreId, EntryId, Path;
        public int Kind, Count; public bool Suggested;
        public string KindText {
            // Any Kind other than 1 or 2 shows as tasks.
            get { return Kind == 1 ? "Termine" : Kind == 2 ? "Kontakte" : "Aufgaben"; }
        }
        public override string ToString() {
            string db = PstFile != null ? System.IO.Path.GetFileName(PstFile) : Store;
            return Path + "  ·  " + Count + " " + KindText + "  ·  " + db + (PstFile == null ? " (Profil „" + Profile + "“)" : "");
        }
    }
}
