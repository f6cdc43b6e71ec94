// Ersatz für Outlook (COM „Outlook.Application“): nur zum Ausprobieren der Übernahme und für die Tests.
// Unter Mono gibt es kein COM; Harmony lenkt Type.GetTypeFromProgID und Marshal.(Final)ReleaseComObject
// auf diese Klassen um. Die Profile und Datendateien kommen aus einer JSON-Datei.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace OutlookErsatz
{
    public static class Ersatz
    {
        const string OutlookKey = @"Software\Microsoft\Office\16.0\Outlook";
        static Harmony _harmony;

        /// <summary>Die Profile, die der Ersatz gerade vorführt.</summary>
        public static Data Data { get; private set; }

        /// <summary>Lädt die Profile, trägt sie in die Registrierung ein und lenkt die COM-Aufrufe auf den Ersatz.</summary>
        public static void Install(string dataFile)
        {
            Data = JsonConvert.DeserializeObject<Data>(System.IO.File.ReadAllText(dataFile));
            foreach (var store in Data.Profiles.SelectMany(p => p.Stores)) store.Prepare(null);
            using (var outlook = Registry.CurrentUser.CreateSubKey(OutlookKey))
            {
                outlook.DeleteSubKeyTree("Profiles", false);
                using (var profiles = outlook.CreateSubKey("Profiles"))
                    foreach (var profile in Data.Profiles) profiles.CreateSubKey(profile.Name).Close();
                outlook.SetValue("DefaultProfile", Data.DefaultProfile ?? Data.Profiles.First().Name);
            }
            if (_harmony != null) return;
            _harmony = new Harmony("evlario.outlook-ersatz");
            _harmony.Patch(AccessTools.Method(typeof(Type), nameof(Type.GetTypeFromProgID), new[] { typeof(string), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(Ersatz), nameof(ProgId)));
            foreach (var release in new[] { nameof(Marshal.ReleaseComObject), nameof(Marshal.FinalReleaseComObject) })
                _harmony.Patch(AccessTools.Method(typeof(Marshal), release), prefix: new HarmonyMethod(typeof(Ersatz), nameof(Release)));
        }

        static bool ProgId(string __0, ref Type __result)
        {
            if (!string.Equals(__0, "Outlook.Application", StringComparison.OrdinalIgnoreCase)) return true;
            __result = typeof(Application);
            return false;
        }

        static bool Release(object __0, ref int __result)
        {
            if (__0 == null || __0.GetType().Assembly != typeof(Application).Assembly) return true;
            __result = 0;
            return false;
        }

        /// <summary>OutlookErsatz.exe DATEN.json EvlaRio.Uebernahme.exe SERVER ZUGANG POSTFACH [DATEI …]</summary>
        [STAThread]
        static void Main(string[] args)
        {
            Install(args[0]);
            var program = Assembly.LoadFrom(args[1]).EntryPoint;
            program.Invoke(null, new object[] { args.Skip(2).ToArray() });
        }
    }
}
