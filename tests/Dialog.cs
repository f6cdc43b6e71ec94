/*
 * Shows each RunForm on one shared background STA thread that runs a message loop, and blocks the
 * calling test until the "Schließen" button is enabled or 60 seconds have passed. It returns the
 * form together with every text the private _status label took on, joined by newlines. FindRoot
 * walks up from the test output folder to the folder holding EvlaRio.sln.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Uebernahme;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvlaRio.Tests
{
    /// <summary>Zeigt den Übernahme-Dialog, wartet, bis „Schließen“ frei wird, und liefert die angezeigten Texte.</summary>
    static class Dialog
    {
        public static string Root { get; } = FindRoot();

        /// <summary>Ein einziger UI-Thread für alle Dialoge (Monos WinForms bindet sich an den ersten).</summary>
        static readonly Control Ui = StartUi();

        public static (RunForm Form, string Text) Run(Func<RunForm> make)
        {
            var done = new TaskCompletionSource<(RunForm, string)>();
            Ui.BeginInvoke(new Action(() =>
            {
                var form = make();
                var close = All(form).OfType<Button>().First(b => b.Text == "Schließen");
                // Read by reflection, so renaming the private _status field in RunForm breaks
                // every dialog test.
                var status = (Label)typeof(RunForm).GetField("_status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // Alle Texte des Felds: unter Mono kann eine späte Fortschrittsmeldung das Ergebnis überschreiben.
                var texts = new List<string>();
                status.TextChanged += (s, e) => texts.Add(status.Text);
                var until = DateTime.UtcNow.AddSeconds(60);
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    // Checked every 50 ms; after 60 seconds the result is delivered even if the
                    // run is still busy, so callers must check Done themselves.
                    if (!close.Enabled && DateTime.UtcNow < until) return;
                    timer.Dispose();
                    done.SetResult((form, string.Join("\n", texts)));
                    form.Close();
                    form.Dispose();
                };
                timer.Start();
                form.Show();
            }));
            // Blocks only the test thread; the form lives on the UI thread, so waiting here cannot
            // stop its timer.
            return done.Task.Result;
        }

        static Control StartUi()
        {
            var ui = new TaskCompletionSource<Control>();
            var thread = new Thread(() =>
            {
                var control = new Control();
                // Creating the handle lets BeginInvoke post to this thread before Application.Run
                // starts pumping its queue.
                control.CreateControl();
                ui.SetResult(control);
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return ui.Task.Result;
        }

        static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "EvlaRio.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }
}
