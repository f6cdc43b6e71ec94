/*
 * Reads the server address, the setup token and the new mailbox address from the first three
 * arguments, and treats every further argument as a file. The .pst files are only used to find
 * Outlook folders, and all other files go unchanged to RunForm, which runs as the main window.
 * FindFolders reads each Outlook profile, plus each .pst opened in the first profile, through
 * OutlookSources.Sta with a two-minute limit, logs any source that fails and keeps only the
 * suggested folders. Log appends timestamped lines to a file under local application data and
 * ignores IO and permission errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvlaRio.Core.Api;
using EvlaRio.Setup;

namespace EvlaRio.Uebernahme
{
    /// <summary>Start der Übernahme: Server, Einrichtungszugang und Postfach aus der Befehlszeile,
    /// dazu Outlook-Datendateien (.pst) und iCalendar- bzw. vCard-Dateien.</summary>
    static class Program
    {
        /// <summary>
        /// The folder is not created here; Log creates it on every call, so a deleted folder is
        /// restored on the next line written.
        /// </summary>
        static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvlaRio", "Uebernahme.log");

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With fewer than three arguments only the usage box is shown, and neither the folder
            // scan nor the form runs.
            if (args.Length < 3)
            {
                MessageBox.Show("Aufruf: EvlaRio.Uebernahme.exe SERVER ZUGANG POSTFACH [DATEI …]\n\n" +
                    "SERVER: Adresse des EvlaRio-Servers\nZUGANG: der Einrichtungszugang\nPOSTFACH: die Adresse des neuen Postfachs\n" +
                    "DATEI: Outlook-Datendateien (.pst), iCalendar- (.ics) und vCard-Dateien (.vcf)",
                    "EvlaRio Übernahme", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            OldProfileImport.Log = Log;
            var files = args.Skip(3).ToList();
            // Extensions are compared without regard to case, so "ARCHIV.PST" is scanned here and
            // kept out of the file list handed to RunForm.
            var folders = FindFolders(args[2], files.Where(IsPst).ToList());
            Application.Run(new RunForm(args[0], new SetupStart { Token = args[1] }, new SetupMailbox { Address = args[2] },
                folders, files.Where(f => !IsPst(f)).ToList()));
        }

        /// <summary>Die vorgeschlagenen Outlook-Ordner: aus jedem Profil und aus jeder Datendatei (im ersten Profil).</summary>
        internal static List<SourceFolder> FindFolders(string address, IList<string> pstFiles)
        {
            var folders = new List<SourceFolder>();
            if (!OutlookSources.OutlookInstalled()) return folders;
            var profiles = OutlookSources.Profiles();
            // Profiles A and B with x.pst give (A, null), (B, null), (A, x.pst), so each data file
            // is opened only in the first profile; without any profile no .pst is scanned at all.
            var sources = profiles.Select(p => (Profile: p, Pst: (string)null))
                .Concat(profiles.Take(1).SelectMany(p => pstFiles.Select(f => (Profile: p, Pst: f))));
            foreach (var source in sources)
            {
                var what = source.Pst ?? "Profil „" + source.Profile + "“";
                try
                {
                    // GetAwaiter().GetResult() blocks until the scan ends and rethrows its
                    // exception unwrapped, so a failing or timed-out source is only logged and the
                    // loop goes on with the next one.
                    folders.AddRange(OutlookSources.Sta(() => OutlookSources.Scan(source.Profile, source.Pst, address),
                        TimeSpan.FromMinutes(2), what).GetAwaiter().GetResult());
                }
                catch (Exception e) { Log("Outlook-Ordner nicht lesbar (" + what + "): " + e.Message); }
            }
            // Folders that were read but not marked as suggested are dropped here, so the caller
            // never sees them.
            return folders.Where(f => f.Suggested).ToList();
        }

        static bool IsPst(string file) => string.Equals(Path.GetExtension(file), ".pst", StringComparison.OrdinalIgnoreCase);

        /// <summary>Hängt eine Zeile mit Zeitstempel an das Protokoll an.</summary>
        public static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                // Local time with a 24-hour clock, separated from the text by two spaces.
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
