/*
 * Each test gets a new in-memory server on a free port that accepts the token GEHEIM for one
 * mailbox; Dispose stops it and deletes the temporary data file. The first test installs the
 * Outlook stub with the example data plus a second profile, finds folders including Archiv.pst,
 * runs RunForm through Dialog.Run and checks what reached the server. The second test checks which
 * hand-built folders OutlookSources.Suggest marks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvlaRio.Core.Api;
using EvlaRio.Uebernahme;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvlaRio.Tests
{
    /// <summary>Outlook-Ersatz und Server-Ersatz im Testprozess.</summary>
    public class OutlookJobTests : IDisposable
    {
        const string Mailbox = "max@example.de";
        /// <summary>
        /// Port 0 makes the server pick a free loopback port, so its Address is passed on to
        /// RunForm.
        /// </summary>
        readonly ServerErsatz.Server _server = new ServerErsatz.Server(0, new[] { "GEHEIM" }, new[] { Mailbox });
        readonly string _data = Path.GetTempFileName();

        [Fact]
        public void Outlook_wird_aus_Profilen_und_Datendatei_uebernommen()
        {
            // Das Beispiel, dazu ein zweites Profil mit demselben Postfach: jeder Eintrag geht nur einmal.
            var data = JObject.Parse(File.ReadAllText(Path.Combine(Dialog.Root, "stubs", "Outlook", "Beispiel.json")));
            var profiles = (JArray)data["Profiles"];
            // DeepClone gives the new profile its own copy of the first store, with the same
            // display name and folders.
            profiles.Add(new JObject { ["Name"] = "Privat", ["Stores"] = new JArray(profiles[0]["Stores"][0].DeepClone()) });
            File.WriteAllText(_data, data.ToString());
            OutlookErsatz.Ersatz.Install(_data);

            var folders = Program.FindFolders(Mailbox, new[] { Path.Combine(Dialog.Root, "stubs", "Outlook", "Archiv.pst") });
            var (form, text) = Dialog.Run(() => new RunForm(_server.Address, new SetupStart { Token = "GEHEIM" },
                new SetupMailbox { Address = Mailbox }, folders, new List<string>()));

            // The collected status texts are the failure message, so a failed run shows what the
            // dialog displayed.
            Assert.True(form.Done, text);
            Assert.Contains("Aus Outlook: 3 Termine, 2 Kontakte und 1 Aufgaben.", text);
            Assert.Equal(new[] { "Geburtstag Oma", "Teamrunde", "Zahnarzt" }, _server.Events.Values.Select(e => (string)e["subject"]).OrderBy(s => s));
            var series = _server.Events.Values.Single(e => (string)e["subject"] == "Teamrunde");
            Assert.StartsWith("FREQ=WEEKLY;BYDAY=MO,WE;UNTIL=20270331T", (string)series["recurrence"]);
            var exceptions = (JArray)series["exceptions"];
            Assert.Equal(2, exceptions.Count);
            Assert.True((bool)exceptions[0]["deleted"]);
            Assert.Equal("Teamrunde (verschoben)", (string)exceptions[1]["subject"]);
            // The moved occurrence is expected at 14:00 UTC on 2027-01-11, sent as Unix seconds.
            Assert.Equal(new DateTimeOffset(2027, 1, 11, 14, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds(), (long)exceptions[1]["start"]);
            Assert.Equal(new[] { "erika@muster.de" }, _server.Contacts.Values.Single(c => (string)c["displayName"] == "Erika Muster")["emails"].ToObject<string[]>());
            Assert.Equal("Steuererklärung", (string)_server.Tasks.Values.Single()["subject"]);
        }

        [Fact]
        public void Suggest_nimmt_nur_das_Postfach_und_Datendateien()
        {
            SourceFolder Folder(string store, string path, int count, string pst = null) =>
                new SourceFolder { Store = store, Path = path, Count = count, PstFile = pst };
            var folders = new List<SourceFolder>
            {
                Folder(Mailbox, "Kalender", 2), Folder(Mailbox, "Kontakte › Vorgeschlagene Kontakte", 1), Folder(Mailbox, "Aufgaben", 0),
                Folder("Persönliche Ordner", "Kalender", 5), Folder("Archiv", "Kalender", 1, "archiv.pst")
            };

            OutlookSources.Suggest(folders, Mailbox);
            // The test expects the mailbox calendar, and the folder from the data file, to be
            // marked, but not the suggested-contacts subfolder, the empty task folder or
            // "Persönliche Ordner".
            Assert.Equal(new[] { true, false, false, false, true }, folders.Select(f => f.Suggested));

            OutlookSources.Suggest(folders, "anders@example.de");
            // With another address, the test expects "Persönliche Ordner" to be marked as well.
            Assert.Equal(new[] { true, false, false, true, true }, folders.Select(f => f.Suggested));
        }

        public void Dispose()
        {
            _server.Dispose();
            File.Delete(_data);
        }
    }
}
