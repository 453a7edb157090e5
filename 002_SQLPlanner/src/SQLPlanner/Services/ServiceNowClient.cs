/*
 * Wraps the ServiceNow REST Table API for incidents. It can create an incident, read the state of
 * one or many incidents by sys_id, and list the numeric state codes with their labels. The
 * constructor builds one HttpClient that carries Basic credentials and a JSON Accept header, and
 * every call reuses it against the trimmed instance URL. Each request throws on a non-success
 * status before its body is parsed with JsonDocument. Dispose releases that HttpClient, so no
 * request should be made afterwards.
 */
using SQLPlanner.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SQLPlanner.Services
{
    public sealed class ServiceNowClient : IDisposable
    {
        private readonly string _instanceUrl;
        private readonly HttpClient _httpClient;

        public ServiceNowClient(ServiceNowConfig config)
        {
            // Throws before any field is set, so a half-built client never exists.
            if (!config.IsConfigured)
                throw new InvalidOperationException("ServiceNow settings are missing in the ApplicationConfiguration table.");

            _instanceUrl = config.InstanceUrl.Trim().TrimEnd('/');
            _httpClient = new HttpClient();

            // Username and password are trimmed and joined as "user:password" before ASCII
            // encoding, and any non-ASCII character becomes '?' in the header.
            byte[] authBytes = System.Text.Encoding.ASCII.GetBytes($"{config.Username.Trim()}:{config.Password.Trim()}");
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Creates a new incident in ServiceNow.
        /// Returns the sys_id of the created incident.
        /// </summary>
        public async Task<string> CreateIncidentAsync(string shortDescription, string description, string urgency = "2")
        {
            var payload = new
            {
                short_description = shortDescription,
                description       = description,
                urgency           = urgency
            };

            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // The instance URL and fixed table path give the incident table endpoint, and the JSON
            // payload supplies the three fields.
            var response = await _httpClient.PostAsync($"{_instanceUrl}/api/now/table/incident", content);
            response.EnsureSuccessStatusCode();

            string responseBody = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(responseBody);
            // Returns null rather than throwing when the body has no result object or no sys_id
            // inside it.
            return doc.RootElement.TryGetProperty("result", out var result) &&
                   result.TryGetProperty("sys_id", out var sysId)
                ? sysId.GetString()
                : null;
        }

        /// <summary>
        /// Queries the current state of a ServiceNow incident by sys_id.
        /// Returns a <see cref="ServiceNowIncidentStatus"/> with the state string.
        /// </summary>
        public async Task<ServiceNowIncidentStatus> GetIncidentStatusAsync(string sysId)
        {
            // Null, empty and whitespace-only ids all raise ArgumentNullException before any
            // request is sent.
            if (string.IsNullOrWhiteSpace(sysId))
                throw new ArgumentNullException(nameof(sysId));

            var response = await _httpClient.GetAsync($"{_instanceUrl}/api/now/table/incident/{sysId}");
            response.EnsureSuccessStatusCode();

            string body = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            // Unlike CreateIncidentAsync, a body without result throws KeyNotFoundException here
            // instead of yielding null.
            var result = doc.RootElement.GetProperty("result");
            
            return new ServiceNowIncidentStatus
            {
                SysId = GetStr(result, "sys_id"),
                Number = GetStr(result, "number"),
                State = GetStr(result, "state")
            };
        }

        /// <summary>
        /// A missing property gives null, but GetString throws if the property holds a number or
        /// object rather than a string or JSON null.
        /// </summary>
        private static string GetStr(JsonElement el, string prop)
            => el.TryGetProperty(prop, out var p) ? p.GetString() : null;

        /// <summary>
        /// Looks up many incidents by sys_id in one ServiceNow request. Incidents that could not
        /// be found are simply left out of the returned dictionary.
        /// </summary>
        public async Task<Dictionary<string, ServiceNowIncidentStatus>> GetBulkIncidentStatusAsync(IEnumerable<string> sysIds)
        {
            // A null sequence is treated as empty, and an empty list returns an empty dictionary
            // without any request.
            List<string> ids = sysIds?.ToList() ?? new List<string>();
            Dictionary<string, ServiceNowIncidentStatus> dict =
                new Dictionary<string, ServiceNowIncidentStatus>(StringComparer.OrdinalIgnoreCase);
            if (ids.Count == 0)
                return dict;

            // For ids "a" and "b" this builds "sys_idINa,b". The whole query is escaped as one
            // value, and sysparm_fields limits each row to the three columns read below.
            string query = "sys_idIN" + string.Join(",", ids);
            string url = _instanceUrl + "/api/now/table/incident?sysparm_query=" + Uri.EscapeDataString(query)
                       + "&sysparm_fields=number,state,sys_id";
            HttpResponseMessage response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();
            string body = await response.Content.ReadAsStringAsync();
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement d = doc.RootElement;
            d = d.GetProperty("result");
            foreach (JsonElement item in d.EnumerateArray())
            {
                ServiceNowIncidentStatus status = new ServiceNowIncidentStatus
                {
                    SysId = GetStr(item, "sys_id"),
                    Number = GetStr(item, "number"),
                    State = GetStr(item, "state")
                };

                // Rows without a sys_id are skipped, and a repeated sys_id overwrites the earlier
                // entry.
                if (!string.IsNullOrEmpty(status.SysId))
                    dict[status.SysId] = status;
            }

            return dict;
        }

        /// <summary>
        /// Fetches the list of active states the Incident table uses and the label shown for each.
        /// </summary>
        public async Task<List<ServiceNowIncidentStateDefinition>> GetIncidentStateDefinitionsAsync()
        {
            // Selects the active English choice rows for the incident table's state field, and
            // sysparm_limit caps the reply at 100 rows.
            string query = "name=incident^element=state^inactive=false^language=en";
            string url = _instanceUrl + "/api/now/table/sys_choice?sysparm_query=" + Uri.EscapeDataString(query)
                       + "&sysparm_fields=value,label&sysparm_limit=100";
            HttpResponseMessage response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();
            string body = await response.Content.ReadAsStringAsync();
            using JsonDocument doc = JsonDocument.Parse(body);
            List<ServiceNowIncidentStateDefinition> definitions = new List<ServiceNowIncidentStateDefinition>();
            JsonElement d = doc.RootElement;
            d = d.GetProperty("result");
            foreach (JsonElement item in d.EnumerateArray())
            {
                string valueText = GetStr(item, "value");
                int value;
                // Only rows whose value parses as an integer are kept, so a non-numeric choice
                // value is silently dropped.
                if (int.TryParse(valueText, out value))
                {
                    ServiceNowIncidentStateDefinition def = new ServiceNowIncidentStateDefinition();
                    def.Value = value;
                    def.Label = GetStr(item, "label");
                    definitions.Add(def);
                }
            }

            return definitions;
        }

        /// <summary>
        /// The shared HttpClient and its credential headers are released here.
        /// </summary>
        public void Dispose() => _httpClient.Dispose();
    }
}
