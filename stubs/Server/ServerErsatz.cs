// Ersatz für den EvlaRio-Server: nur zum Ausprobieren der Übernahme und für die Tests.
// Hält Postfächer im Arbeitsspeicher und beantwortet nur die Aufrufe, die der ApiClient macht.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerErsatz
{
    public sealed class Server : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly HashSet<string> _setupTokens;
        readonly HashSet<string> _mailboxes;
        readonly ConcurrentDictionary<string, (string Mailbox, DateTime Expires)> _access = new ConcurrentDictionary<string, (string, DateTime)>();

        /// <summary>Gespeicherte Einträge, je Schlüssel „Postfach/Schlüssel“.</summary>
        public ConcurrentDictionary<string, JObject> Events { get; } = new ConcurrentDictionary<string, JObject>();
        public ConcurrentDictionary<string, JObject> Contacts { get; } = new ConcurrentDictionary<string, JObject>();
        public ConcurrentDictionary<string, JObject> Tasks { get; } = new ConcurrentDictionary<string, JObject>();
        /// <summary>Wie viele Portionen Dateien angekommen sind.</summary>
        public int FileRequests;
        /// <summary>Postfächer, in die nicht (mehr) geschrieben werden darf: 403.</summary>
        public ISet<string> Locked { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string Address { get; }

        public Server(int port, IEnumerable<string> setupTokens, IEnumerable<string> mailboxes)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Address = "http://127.0.0.1:" + port + "/";
            _setupTokens = new HashSet<string>(setupTokens);
            _mailboxes = new HashSet<string>(mailboxes, StringComparer.OrdinalIgnoreCase);
            _listener.Prefixes.Add(Address);
            _listener.Start();
            Task.Run(Loop);
        }

        async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            object answer;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                (status, answer) = Route(request.HttpMethod, request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray(),
                    (request.Headers["Authorization"] ?? "").Replace("Bearer ", ""), body.Length > 0 ? JToken.Parse(body) : null);
            }
            catch (Exception e) { (status, answer) = (400, Error("Ungültige Anfrage: " + e.Message)); }
            if (status >= 400) Console.WriteLine("Abgelehnt " + status + ": " + request.HttpMethod + " " + request.Url.AbsolutePath + " – " + ((JObject)answer)["error"]);
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        (int, object) Route(string method, string[] path, string token, JToken body)
        {
            var route = method + " " + string.Join("/", path.Take(2));
            if (route == "POST api/import" && path.Length == 3 && path[2] == "access")
            {
                if (!_setupTokens.Contains(token)) return (401, Error("Der Einrichtungszugang ist ungültig."));
                var address = (string)body?["address"] ?? "";
                if (!_mailboxes.Contains(address)) return (404, Error("Das Postfach " + address + " gibt es hier nicht."));
                var access = Guid.NewGuid().ToString("N");
                _access[access] = (address.ToLowerInvariant(), DateTime.UtcNow.AddMinutes(30));
                Console.WriteLine("Zugang für " + address + " (" + body["machine"] + ")");
                return (200, new { token = access });
            }
            if (!_access.TryGetValue(token, out var granted) || granted.Expires < DateTime.UtcNow)
                return (401, Error("Die Anmeldung ist abgelaufen."));
            var mailbox = granted.Mailbox;
            switch (route)
            {
                case "GET api/calendars":
                case "GET api/tasklists":
                    return (200, new[] { new { kind = "own", owner = mailbox, name = path[1] == "calendars" ? "Kalender" : "Aufgaben" } });
                case "PUT api/calendars" when path.Length == 5 && path[3] == "events":
                    if ((long?)body["end"] < (long?)body["start"]) return (422, Error("Der Termin endet vor seinem Beginn."));
                    return Store(Events, "Termin", mailbox, path[2], path[4], (JObject)body);
                case "PUT api/tasklists" when path.Length == 5 && path[3] == "tasks":
                    return Store(Tasks, "Aufgabe", mailbox, path[2], path[4], (JObject)body);
                case "PUT api/contacts" when path.Length == 3:
                    if (new[] { "displayName", "firstName", "lastName", "company" }.All(f => string.IsNullOrWhiteSpace((string)body[f]))
                        && !(body["emails"] ?? new JArray()).Any())
                        return (422, Error("Der Kontakt hat weder Namen noch Firma noch Adresse."));
                    return Store(Contacts, "Kontakt", mailbox, mailbox, path[2], (JObject)body);
                case "POST api/import" when path.Length == 3 && path[2] == "files":
                    return (200, Import(mailbox, (JArray)body["files"]));
            }
            return (404, Error("Unbekannter Aufruf."));
        }

        (int, object) Store(ConcurrentDictionary<string, JObject> store, string what, string mailbox, string owner, string key, JObject entry)
        {
            if (!string.Equals(owner, mailbox, StringComparison.OrdinalIgnoreCase) || Locked.Contains(owner))
                return (403, Error("Kein Zugriff auf das Postfach " + owner + "."));
            store[mailbox + "/" + key] = entry;
            Console.WriteLine(what + " gespeichert: " + mailbox + "/" + key + " „" + (entry["subject"] ?? entry["displayName"]) + "“");
            return (200, entry);
        }

        /// <summary>Zählt und speichert die VEVENT-, VTODO- und VCARD-Einträge der Dateien; bekannte UIDs zählen als übersprungen.</summary>
        object Import(string mailbox, JArray files)
        {
            Interlocked.Increment(ref FileRequests);
            int events = 0, contacts = 0, tasks = 0, skipped = 0;
            var problems = new List<string>();
            foreach (var file in files)
            {
                var name = (string)file["name"];
                var text = Encoding.UTF8.GetString(Convert.FromBase64String((string)file["data"])).Replace("\r\n ", "").Replace("\n ", "");
                int found = 0;
                string kind = null, uid = null;
                var lines = new List<string>();
                foreach (var line in text.Split('\n').Select(l => l.TrimEnd('\r')))
                {
                    if (kind == null && (line == "BEGIN:VEVENT" || line == "BEGIN:VTODO" || line == "BEGIN:VCARD"))
                    { kind = line.Substring(6); uid = null; lines.Clear(); }
                    if (kind == null) continue;
                    lines.Add(line);
                    if (line.StartsWith("UID:", StringComparison.OrdinalIgnoreCase)) uid = line.Substring(4);
                    if (line != "END:" + kind) continue;
                    found++;
                    var store = kind == "VEVENT" ? Events : kind == "VTODO" ? Tasks : Contacts;
                    var entry = new JObject { ["file"] = name, ["text"] = string.Join("\n", lines) };
                    if (uid != null && !store.TryAdd(mailbox + "/" + uid, entry)) skipped++;
                    else
                    {
                        if (uid == null) store[mailbox + "/" + Guid.NewGuid().ToString("N")] = entry;
                        if (kind == "VEVENT") events++; else if (kind == "VTODO") tasks++; else contacts++;
                        Console.WriteLine(kind + " aus " + name + " gespeichert: " + mailbox + "/" + (uid ?? "(ohne UID)"));
                    }
                    kind = null;
                }
                if (found == 0) problems.Add(name + ": keine Termine, Kontakte oder Aufgaben gefunden");
            }
            return new { events, contacts, tasks, skipped, problems };
        }

        static JObject Error(string text) => new JObject { ["error"] = text };

        public void Dispose() => _listener.Close();

        /// <summary>ServerErsatz.exe --port 8085 --zugang GEHEIM --postfach max@example.de</summary>
        static void Main(string[] args)
        {
            string Value(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
            IEnumerable<string> Values(string name) => args.Select((a, i) => (a, i)).Where(x => x.a == name && x.i + 1 < args.Length).Select(x => args[x.i + 1]);
            var server = new Server(int.Parse(Value("--port") ?? "8085"), Values("--zugang"), Values("--postfach"));
            Console.WriteLine("Ersatz für den EvlaRio-Server hört auf " + server.Address + " (Postfächer: " + string.Join(", ", Values("--postfach")) + ")");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
