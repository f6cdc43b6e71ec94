/*
 * Sends JSON requests to one server over a shared HttpClient that carries a bearer token on every
 * call. Each public method only picks the HTTP verb, a relative path and an optional body, and
 * hands them to SendAsync. SendAsync serializes the body, sends it, and either deserializes the
 * reply into the requested type or throws ApiException. Keys and owners are escaped by Part before
 * they go into a path. Transport failures, timeouts and error statuses all end as ApiException,
 * with the kind chosen by KindOf and the text taken from the server's error field when there is
 * one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace EvlaRio.Core.Api
{
    /// <summary>Spricht JSON über HTTP mit dem EvlaRio-Server; der Zugang geht als Bearer mit.</summary>
    public sealed class ApiClient : IDisposable
    {
        /// <summary>
        /// Property names become camelCase and null values are left out, for both requests and
        /// replies; for example a CalendarEvent whose Reminder is null is sent without a reminder
        /// field.
        /// </summary>
        static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        readonly HttpClient _http;

        public ApiClient(string server, string token, HttpMessageHandler handler = null, TimeSpan? timeout = null)
        {
            _http = handler != null ? new HttpClient(handler) : new HttpClient();
            // The trailing slash makes relative paths such as api/calendars append to the server's
            // path instead of replacing its last segment; TrimEnd first avoids a double slash.
            _http.BaseAddress = new Uri(server.TrimEnd('/') + "/");
            // Defaults to 100 seconds when the caller passes no timeout; SendAsync quotes the same
            // value in its timeout message.
            _http.Timeout = timeout ?? TimeSpan.FromSeconds(100);
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>Tauscht den Einrichtungszugang gegen einen Zugang zum Postfach.</summary>
        public Task<ImportAccess> ImportAccessAsync(string address, string machine, CancellationToken ct) =>
            SendAsync<ImportAccess>(HttpMethod.Post, "api/import/access", new { address, machine }, ct);

        public Task<List<CalendarInfo>> CalendarsAsync(CancellationToken ct) =>
            SendAsync<List<CalendarInfo>>(HttpMethod.Get, "api/calendars", null, ct);

        /// <summary>Speichert den Termin unter dem Schlüssel; ein zweites Mal ersetzt ihn.</summary>
        public Task<CalendarEvent> SaveEventAsync(string owner, string key, CalendarEvent ev, CancellationToken ct) =>
            SendAsync<CalendarEvent>(HttpMethod.Put, "api/calendars/" + Part(owner) + "/events/" + Part(key), ev, ct);

        public Task<Contact> SaveContactAsync(string key, Contact contact, CancellationToken ct) =>
            SendAsync<Contact>(HttpMethod.Put, "api/contacts/" + Part(key), contact, ct);

        public Task<List<TaskList>> TaskListsAsync(CancellationToken ct) =>
            SendAsync<List<TaskList>>(HttpMethod.Get, "api/tasklists", null, ct);

        public Task<TaskEntry> SaveTaskAsync(string owner, string key, TaskEntry task, CancellationToken ct) =>
            SendAsync<TaskEntry>(HttpMethod.Put, "api/tasklists/" + Part(owner) + "/tasks/" + Part(key), task, ct);

        /// <summary>Übergibt eine Portion iCalendar- und vCard-Dateien.</summary>
        public Task<ImportResult> ImportFilesAsync(IList<ImportFile> files, CancellationToken ct) =>
            SendAsync<ImportResult>(HttpMethod.Post, "api/import/files", new { files }, ct);

        /// <summary>
        /// Escapes the value as one path segment, so a key containing slashes or @ cannot split or
        /// alter the path.
        /// </summary>
        static string Part(string value) => Uri.EscapeDataString(value);

        async Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken ct)
        {
            var request = new HttpRequestMessage(method, path);
            // GET calls pass null and so send no content.
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body, Json), Encoding.UTF8, "application/json");
            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new ApiException(ApiErrorKind.Failed, (e.InnerException ?? e).Message);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // HttpClient reports its own timeout as a cancellation; the filter separates that
                // case from a cancellation the caller asked for, which propagates unchanged.
                throw new ApiException(ApiErrorKind.Failed, "keine Antwort in " + _http.Timeout.TotalSeconds + " Sekunden");
            }
            using (response)
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return JsonConvert.DeserializeObject<T>(text, Json);
                // When the body has no error field, falls back to the numeric status and reason
                // phrase, for example "404 Not Found".
                throw new ApiException(KindOf(response.StatusCode), ErrorText(text) ?? (int)response.StatusCode + " " + response.ReasonPhrase);
            }
        }

        /// <summary>
        /// 400 and 422 both mean the server rejected the data; every status not listed, including
        /// 5xx, counts as Failed.
        /// </summary>
        static ApiErrorKind KindOf(HttpStatusCode status)
        {
            switch ((int)status)
            {
                case 401: return ApiErrorKind.Unauthorized;
                case 403: return ApiErrorKind.Forbidden;
                case 404: return ApiErrorKind.NotFound;
                case 400:
                case 422: return ApiErrorKind.Validation;
                default: return ApiErrorKind.Failed;
            }
        }

        /// <summary>Der Fehlertext aus {"error": "…"}, sonst null.</summary>
        static string ErrorText(string text)
        {
            // Returns null when the body is not a JSON object or has no error property.
            try { return (string)JObject.Parse(text)["error"]; }
            catch (JsonException) { return null; }
        }

        public void Dispose() => _http.Dispose();
    }
}
