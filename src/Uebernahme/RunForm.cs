/*
 * A dialog that runs one import into a mailbox as soon as it is shown. It first exchanges the
 * setup token for an import access token, then uploads the chosen Outlook folders, then the chosen
 * files, and finally shows a summary or an error. Outlook data is read per store, deduplicated by
 * key across stores and sent in one upload, while files are Base64-encoded and sent in batches
 * capped by file count and raw size. The user cannot close the window while the run is active, and
 * Done and NeedsLogin report how it ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Core.Api;
using EvlaRio.Outlook;
using EvlaRio.Setup;

namespace EvlaRio.Uebernahme
{
    /// <summary>Holt den Zugang und schiebt Outlook oder Dateien in das neue Postfach.</summary>
    sealed class RunForm : Form
    {
        readonly string _server;
        readonly SetupStart _start;
        readonly SetupMailbox _mailbox;
        readonly IList<SourceFolder> _folders;
        readonly IList<string> _files;
        readonly Label _status = Look.Note(string.Empty, FieldWidth, Look.Ink, new Padding(0, 0, 0, 12));
        readonly ProgressBar _bar = new ProgressBar
        { Width = FieldWidth, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Margin = new Padding(0, 0, 0, 12) };
        readonly Button _close = Look.Primary("Schließen");
        /// <summary>
        /// Its token goes to every network call and to the wait loop in OutlookAsync; the source is
        /// disposed together with the form.
        /// </summary>
        readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// Starts true because the run begins on Shown; the finally block in RunAsync clears it,
        /// and FormClosing checks it.
        /// </summary>
        bool _running = true;

        const int FieldWidth = 480;
        /// <summary>
        /// A single file above 10 MB is reported as a problem and not sent.
        /// </summary>
        const long MaxFileBytes = 10 * 1024 * 1024;
        /// <summary>
        /// A batch is sent before it would pass 18 MB of raw bytes or 20 files. For example, with
        /// files of 8, 8 and 5 MB, the first two make 16 MB, and 16 + 5 &gt; 18, so those two are
        /// sent and the 5 MB file starts a new batch.
        /// </summary>
        const long MaxBatchBytes = 18 * 1024 * 1024;
        const int MaxBatchFiles = 20;

        /// <summary>Wird gesetzt, wenn die Anmeldung (sie gilt 30 Minuten) abgelaufen ist und neu angemeldet werden muss.</summary>
        public bool NeedsLogin { get; private set; }
        public bool Done { get; private set; }

        public RunForm(string server, SetupStart start, SetupMailbox mailbox, IList<SourceFolder> folders, IList<string> files)
        {
            _server = server; _start = start; _mailbox = mailbox; _folders = folders; _files = files;

            Look.Dialog(this, "EvlaRio Übernahme", Icons.Sync(32));
            Text = "EvlaRio Übernahme";
            StartPosition = FormStartPosition.CenterParent;
            _close.Enabled = false;
            _close.Click += (s, e) => Close();
            FormClosing += (s, e) =>
            {
                // Only a close by the user is refused; other close reasons, such as a Windows
                // shutdown, are let through.
                if (_running && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Look.Say(_status, "Bitte warten, bis die Übernahme fertig ist.", true);
                }
            };

            Look.Compose(
                this,
                Look.Header("Übernahme läuft", "In das Postfach " + mailbox.Address + ".", Icons.Sync(32), FieldWidth),
                Look.Body(_bar, _status),
                Look.Footer(null, _close));

            // RunAsync catches its own exceptions, so this async handler only starts the run.
            Shown += async (s, e) => await RunAsync();
        }

        void Say(string text)
        {
            // Once the form is disposed, there is no control left to update and no handle to post
            // to.
            if (IsDisposed)
            {
                return;
            }

            // Progress reports already arrive on the UI thread, but this check lets Say be called
            // from any thread by re-posting itself.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Say(text)));
                return;
            }

            Look.Say(_status, text, false);
        }

        async Task RunAsync()
        {
            // Created on the UI thread, so reports from the Outlook reader run Say on the UI
            // thread.
            var progress = new Progress<string>(Say);
            var ct = _cancel.Token;
            var lines = new List<string>();

            try
            {
                Say("Zugang für " + _mailbox.Address + " wird geholt …");

                ImportAccess access;
                // This client uses the setup token with a short timeout and is disposed once the
                // import token is obtained; the later steps use only access.Token.
                using (var client = new ApiClient(_server, _start.Token, timeout: TimeSpan.FromSeconds(45)))
                {
                    access = await client.ImportAccessAsync(_mailbox.Address, Environment.MachineName, ct);
                }
                Program.Log($"Übernahme nach {_mailbox.Address}: {_folders.Count} Outlook-Ordner, {_files.Count} Dateien");

                // Outlook runs before files, and each step adds its own summary lines.
                if (_folders.Count > 0)
                {
                    lines.Add(await OutlookAsync(access.Token, progress, ct));
                }
                if (_files.Count > 0)
                {
                    lines.AddRange(await FilesAsync(access.Token, progress, ct));
                }

                Done = true;
                var summary = "Fertig. Übernommen in " + _mailbox.Address + ":\n" + string.Join("\n", lines)
                    + "\n\nDie Einträge stehen jetzt im Kalender, im Adressbuch und in den Aufgaben dieses Postfachs: im Programm EvlaRio, in der App, am Mac und in Outlook mit dem Add-in (nach dem nächsten Abgleich). In Outlook auf diesem PC bleibt alles unverändert.";
                Program.Log(summary);
                Look.Say(_status, summary, false);
            }
            catch (ApiException apiError) when (apiError.Kind == ApiErrorKind.Unauthorized)
            {
                // Tells whoever opened the form to sign in again.
                NeedsLogin = true;
                Program.Log("Anmeldung abgelaufen: " + apiError.Message);
                Look.Say(_status, "Die Anmeldung ist abgelaufen (sie gilt 30 Minuten). Nach „Schließen“ melden Sie sich bitte noch einmal an; schon Übernommenes wird dabei nicht doppelt angelegt.", true);
            }
            catch (ApiException apiError)
            {
                Program.Log("Fehler: " + apiError);
                // Lines from steps that already finished are kept in front of the error, so a
                // successful Outlook import stays visible when the file upload fails.
                Look.Say(_status, (lines.Count > 0 ? string.Join("\n", lines) + "\n\n" : "") + apiError.UserMessage, true);
            }
            catch (OperationCanceledException)
            {
                Look.Say(_status, "Abgebrochen.", true);
            }
            catch (Exception error)
            {
                Program.Log("Fehler: " + error);
                Look.Say(_status, (lines.Count > 0 ? string.Join("\n", lines) + "\n\n" : "") + error.Message, true);
            }
            finally
            {
                // Runs on success and on every failure, so the Close button is always enabled at
                // the end of the run.
                _running = false;
                if (!IsDisposed)
                {
                    _bar.Visible = false;
                    _close.Enabled = true;
                    AcceptButton = _close;
                }
            }
        }

        /// <summary>Liest alles aus Outlook (im STA-Thread) und schickt es unter dem Namen des neuen Postfachs.</summary>
        async Task<string> OutlookAsync(string token, IProgress<string> progress, CancellationToken ct)
        {
            var all = new OldData { Profile = "Outlook" };
            // One set covers events, contacts and tasks in every store, with keys compared
            // ordinally.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // Folders from the same profile and PST file are read together in one pass.
            foreach (var group in _folders.GroupBy(f => f.Profile + "|" + f.PstFile))
            {
                var first = group.First();
                // Polls once a second until Outlook is closed; cancelling the token ends the delay
                // with OperationCanceledException, which RunAsync handles.
                while (OutlookSources.OutlookRunning())
                {
                    Say("Outlook ist geöffnet. Bitte schließen Sie Outlook, dann geht es von selbst weiter.");
                    await Task.Delay(1000, ct);
                }

                var chosen = group.ToList();
                // Each store gets up to 20 minutes. The label names the PST file if there is one,
                // otherwise the profile.
                var old = await OutlookSources.Sta(
                    () => OutlookSources.Read(first.Profile, first.PstFile, chosen, _mailbox.Address, progress),
                    TimeSpan.FromMinutes(20), first.PstFile != null ? Path.GetFileName(first.PstFile) : "Profil „" + first.Profile + "“");

                // Wer mehrere Ordner oder mehrere Profile gewählt hat, bekommt Doppeltes nur einmal.
                foreach (var item in old.Events.Where(x => seen.Add(x.Key)))
                {
                    all.Events.Add(item);
                }
                foreach (var item in old.Contacts.Where(x => seen.Add(x.Key)))
                {
                    all.Contacts.Add(item);
                }
                foreach (var item in old.Tasks.Where(x => seen.Add(x.Key)))
                {
                    all.Tasks.Add(item);
                }
                // Problems are not deduplicated here; the empty-result message shows only the
                // first three.
                all.Problems.AddRange(old.Problems);
            }

            if (all.Empty)
            {
                return "Aus Outlook: keine Einträge in den gewählten Ordnern"
                    + (all.Problems.Count > 0 ? " (" + string.Join("; ", all.Problems.Take(3)) + ")" : "") + ".";
            }

            // Everything gathered from all stores goes up in a single upload.
            var message = await OldProfileImport.UploadAsync(_server, token, _mailbox.Address, all, progress, ct, "aus Outlook");
            // Keeps the text after the first ": " and removes the source phrase. For example, "X:
            // 5 Termine aus Outlook übernommen" becomes "Aus Outlook: 5 Termine". If there is no
            // colon, or it is at position 0, the message is returned as it is.
            var colon = message.IndexOf(": ", StringComparison.Ordinal);
            return colon > 0 ? "Aus Outlook: " + message.Substring(colon + 2).Replace(" aus Outlook übernommen", "") : message;
        }

        /// <summary>Schickt die gewählten Dateien in Portionen.</summary>
        async Task<List<string>> FilesAsync(string token, IProgress<string> progress, CancellationToken ct)
        {
            var lines = new List<string>();
            var batch = new List<ImportFile>();
            long size = 0;
            int events = 0, contacts = 0, tasks = 0, skipped = 0;
            var problems = new List<string>();

            // Die lange Wartezeit gilt nur für das Hochladen der Dateien.
            using (var client = new ApiClient(_server, token, timeout: TimeSpan.FromMinutes(10)))
            {
                // This local function shares batch, size and the counters with the loop below and
                // resets batch and size after each upload.
                async Task UploadBatch()
                {
                    // Lets the final call at the end run without a check, even when the last file
                    // was skipped or flushed.
                    if (batch.Count == 0)
                    {
                        return;
                    }
                    progress.Report("Dateien werden übernommen (" + string.Join(", ", batch.Select(b => b.Name)) + ") …");
                    var result = await client.ImportFilesAsync(batch, ct);
                    events += result.Events; contacts += result.Contacts; tasks += result.Tasks; skipped += result.Skipped;
                    // A null problem list from the server is treated as empty.
                    problems.AddRange(result.Problems ?? new List<string>());
                    batch.Clear();
                    size = 0;
                }

                foreach (var file in _files)
                {
                    var name = Path.GetFileName(file);
                    long length;
                    // A missing file throws FileNotFoundException, which is an IOException, so it
                    // is reported and skipped. Other exception types go up to RunAsync.
                    try { length = new FileInfo(file).Length; }
                    catch (IOException error) { problems.Add(name + ": " + error.Message); continue; }

                    if (length > MaxFileBytes)
                    {
                        problems.Add(name + ": größer als 10 MB, bitte aufteilen");
                        continue;
                    }
                    // The flush happens before the new file is added. A file of at most 10 MB
                    // therefore always fits into the emptied batch.
                    if (batch.Count >= MaxBatchFiles || size + length > MaxBatchBytes)
                    {
                        await UploadBatch();
                    }

                    // The size counts raw bytes, not the Base64 text, which is about a third
                    // larger. 18 MB of files becomes roughly 24 MB in the request. A file that
                    // cannot be read (for example, locked by another program) is reported and
                    // skipped as well.
                    string data;
                    try { data = Convert.ToBase64String(File.ReadAllBytes(file)); }
                    catch (IOException error) { problems.Add(name + ": " + error.Message); continue; }
                    batch.Add(new ImportFile { Name = name, Data = data });
                    // The length counted is the one measured earlier, not the length of the Base64
                    // text.
                    size += length;
                }

                // Sends whatever is left after the loop.
                await UploadBatch();
            }

            lines.Add("Aus Dateien: " + events + " Termine, " + contacts + " Kontakte und " + tasks + " Aufgaben"
                + (skipped > 0 ? ", " + skipped + " übersprungen" : "") + ".");
            // Identical problems appear once, and at most five are listed.
            lines.AddRange(problems.Distinct().Take(5).Select(p => "  • " + p));
            Program.Log(string.Join(" | ", lines));
            return lines;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the token source needs explicit disposal here; the controls are disposed
                // through the base form.
                _cancel.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
