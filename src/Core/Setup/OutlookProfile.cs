using System;
using System.Text;

namespace EvlaRio.Core.Setup
{
    /// <summary>Outlooks Profile in der Registrierung.</summary>
    public static class OutlookProfile
    {
        public const string ProfilesKey = @"Software\Microsoft\Office\16.0\Outlook\Profiles";

        /// <summary>Nennt der Kontoschlüssel („Account Name“ oder „Email“) die Adresse?
        /// Outlook schreibt die Werte als UTF-16-Bytes mit abschließender Null.</summary>
        public static bool IsAccount(Func<string, object> value, string address)
        {
            foreach (var name in new[] { "Account Name", "Email" })
            {
                var raw = value(name);
                var text = raw as string ?? (raw is byte[] bytes ? Encoding.Unicode.GetString(bytes) : null);
                if (text != null && string.Equals(text.Trim('\0', ' ', '\t'), (address ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
