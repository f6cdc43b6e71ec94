/*
 * Tests the import against an in-process ServerErsatz server, which records what it receives in
 * Events, Contacts and FileRequests. xUnit builds a new instance for each test, so every test gets
 * its own server and temporary folder, and Dispose removes both. Three tests go through the Run
 * helper, which shows a RunForm with the given token and files and returns the form with its
 * result text. The last test gets a token from ImportAccessAsync and calls
 * OldProfileImport.UploadAsync directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvlaRio.Core.Api;
using EvlaRio.Setup;
using EvlaRio.Uebernahme;
using Xunit;

namespace EvlaRio.Tests
{
    /// <summary>Die Übernahme gegen den Server-Ersatz im Testprozess.</summary>
    public class ServerJobTests : IDisposable
    {
        const string Mailbox = "max@example.de";
        /// <summary>
        /// The server is created with GEHEIM as the only accepted token and Mailbox as its only
        /// mailbox, so the tests using FALSCH and the Locked set depend on these values.
        /// </summary>
        readonly ServerErsatz.Server _server = new ServerErsatz.Server(0, new[] { "GEHEIM" }, new[] { Mailbox });
        /// <summary>
        /// The Guid makes the folder name unique for each instance, so parallel tests never share
        /// files.
        /// </summary>
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evlario-test-" + Guid.NewGuid().ToString("N"))).FullName;

        (RunForm Form, string Text) Run(string token, params string[] files) => Dialog.Run(() =>
            new RunForm(_server.Address, new SetupStart { Token = token }, new SetupMailbox { Address = Mailbox }, new List<SourceFolder>(), files));

        [Fact]
        public void Dateien_werden_uebernommen_und_zu_grosse_oder_gesperrte_genannt()
        {
            var big = Path.Combine(_dir, "gross.ics");
            // 10 * 1024 * 1024 + 1 gives 10,485,761 bytes, one byte over the 10 MB limit named in
            // the expected message.
            File.WriteAllBytes(big, new byte[10 * 1024 * 1024 + 1]);
            var locked = Path.Combine(_dir, "gesperrt.ics");
            // The calendar content is valid, so this file can only fail because of the exclusive
            // lock held while Run executes.
            File.WriteAllText(locked, "BEGIN:VCALENDAR\r\nEND:VCALENDAR\r\n");
            (RunForm Form, string Text) run;
            // Ein anderes Programm hält die Datei offen.
            using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                run = Run("GEHEIM", Path.Combine(Dialog.Root, "stubs", "Server", "a.ics"), locked, Path.Combine(Dialog.Root, "stubs", "Server", "b.vcf"), big);
            var (form, text) = run;

            Assert.True(form.Done, text);
            Assert.Contains("Fertig. Übernommen in " + Mailbox, text);
            // Only the two stub files add to these counts, because the oversized and the locked
            // file are reported and skipped.
            Assert.Contains("Aus Dateien: 1 Termine, 1 Kontakte und 1 Aufgaben.", text);
            Assert.Contains("gross.ics: größer als 10 MB, bitte aufteilen", text);
            // Only the file name is checked, not the reason text after the colon.
            Assert.Contains("  • gesperrt.ics: ", text);
            Assert.Contains(Mailbox + "/erika-muster@example.de", _server.Contacts.Keys);
        }

        [Fact]
        public void Dateien_gehen_in_Portionen_von_hoechstens_20()
        {
            // Twenty-one files is one more than the limit of 20, so two file requests are
            // expected: 20 files and then 1.
            var files = Enumerable.Range(1, 21).Select(i =>
            {
                var file = Path.Combine(_dir, i + ".ics");
                File.WriteAllText(file, "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:" + i + "@test\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
                return file;
            }).ToArray();

            var (form, text) = Run("GEHEIM", files);

            Assert.True(form.Done, text);
            Assert.Equal(2, _server.FileRequests);
            Assert.Equal(21, _server.Events.Count);
        }

        [Fact]
        public void Unbekannter_Zugang_verlangt_neue_Anmeldung()
        {
            var (form, text) = Run("FALSCH", Path.Combine(Dialog.Root, "stubs", "Server", "a.ics"));

            Assert.True(form.NeedsLogin);
            Assert.False(form.Done);
            Assert.Contains("Die Anmeldung ist abgelaufen", text);
        }

        [Fact]
        public async Task UploadAsync_listet_422_und_beendet_die_Art_bei_403()
        {
            string token;
            using (var client = new ApiClient(_server.Address, "GEHEIM"))
                token = (await client.ImportAccessAsync(Mailbox, "Test", CancellationToken.None)).Token;
            var data = new OldData { Profile = "Test" };
            // e2 ends at 100, before its start at 300, so the server rejects it with the "ends
            // before start" reason that the summary lists.
            foreach (var (key, start, end) in new[] { ("e1", 100L, 200L), ("e2", 300L, 100L), ("e3", 400L, 500L), ("e4", 600L, 700L) })
                data.Events.Add(new KeyValuePair<string, CalendarEvent>(key, new CalendarEvent { Subject = key, Start = start, End = end }));
            data.Contacts.Add(new KeyValuePair<string, Contact>("k1", new Contact { DisplayName = "Erika" }));
            data.Tasks.Add(new KeyValuePair<string, TaskEntry>("t1", new TaskEntry { Subject = "Aufgabe" }));
            // Vor dem vierten Termin nimmt das Postfach nichts mehr an.
            var reports = 0;
            // The fourth report that starts with "Termine" locks the mailbox, so e4 is refused.
            // The mailbox stays locked, so k1 and t1 are not stored either.
            var progress = new SyncProgress(line => { if (line.StartsWith("Termine") && ++reports == 4) _server.Locked.Add(Mailbox); });

            var summary = await OldProfileImport.UploadAsync(_server.Address, token, Mailbox, data, progress, CancellationToken.None);

            Assert.Equal(Mailbox + ": 2 Termine, 0 Kontakte und 0 Aufgaben aus dem Profil „Test“ übernommen " +
                "(Der Termin endet vor seinem Beginn.; Kein Zugriff auf das Postfach " + Mailbox + ".).", summary);
            Assert.Equal(new[] { Mailbox + "/e1", Mailbox + "/e3" }, _server.Events.Keys.OrderBy(k => k));
            Assert.Empty(_server.Contacts);
        }

        /// <summary>
        /// Report calls the callback directly on the calling thread, unlike Progress&lt;T&gt;,
        /// which posts to a captured context, so the lock is in place before the next upload.
        /// </summary>
        sealed class SyncProgress : IProgress<string>
        {
            readonly Action<string> _report;
            public SyncProgress(Action<string> report) { _report = report; }
            public void Report(string value) => _report(value);
        }

        public void Dispose()
        {
            // The server is shut down before the folder and its files are deleted.
            _server.Dispose();
            Directory.Delete(_dir, true);
        }
    }
}
