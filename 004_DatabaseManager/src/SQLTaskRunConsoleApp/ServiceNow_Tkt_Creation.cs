/*
 * Creates and reads incidents through a ticketing service's REST table API, sending basic-auth
 * credentials and asking for JSON. Each public method builds its own HttpClient with the same
 * headers, makes one request and prints fields parsed from the response's result element.
 * Main_Program_Execute chains the two single-record methods: it creates an incident and, if a
 * sys_id comes back, reads that record's number and state. Non-success statuses throw from
 * EnsureSuccessStatusCode and are not caught here, so they reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SQLTaskRunConsoleApp
{
    class ServiceNow_Tkt_Creation
    {
        // update these placeholders or use a config file / env vars
        private static string instanceUrl = "https://servicenow-instance.example";
        private static string username = "<username>";
        private static string password = "<password>";
        private static async Task Main_Program_Execute(string[] args)
        {
            Console.WriteLine("Hello World!");

            var sysId = await CreateIncidentAsync();
            if (!string.IsNullOrEmpty(sysId))
            {
                await CheckIncidentStatusAsync(sysId);
            }
        }
        public static async Task<string> CreateIncidentAsync()
        {
            using (var client = new HttpClient())
            {
                // The header value is the Base64 of the ASCII bytes of "username:password", as
                // basic authentication expects.
                var auth = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // The anonymous object serializes to a JSON object with these three properties,
                // and urgency goes as the string "2", not a number.
                var body = new
                {
                    short_description = "Test incident from C#",
                    description = "More detailed info about the issue",
                    urgency = "2"
                };

                var json = JsonConvert.SerializeObject(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await client.PostAsync($"{instanceUrl}/api/now/table/incident", content);
                response.EnsureSuccessStatusCode();

                var resultJson = await response.Content.ReadAsStringAsync();
                var result = JObject.Parse(resultJson);
                // The ?. yields null when the response has no sys_id, and Main_Program_Execute
                // then skips the status check.
                string sysId = result["result"]["sys_id"]?.ToString();
                Console.WriteLine("Created incident with sys_id: " + sysId);
                return sysId;
            }
        }

        public static async Task CheckIncidentStatusAsync(string sysId)
        {
            using (var client = new HttpClient())
            {
                var auth = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var response = await client.GetAsync($"{instanceUrl}/api/now/table/incident/{sysId}");
                response.EnsureSuccessStatusCode();

                var resultJson = await response.Content.ReadAsStringAsync();
                var result = JObject.Parse(resultJson);
                string number = result["result"]["number"]?.ToString();
                // state is printed exactly as the service returns it, with no mapping to a label.
                string state = result["result"]["state"]?.ToString();
                Console.WriteLine($"Incident {number} status/state: {state}");
            }
        }


        // bulk check multiple incidents
        public static async Task CheckBulkIncidentStatusAsync(List<string> sysIds)
        {
            // A null or empty list returns before any request is made.
            if (sysIds == null || sysIds.Count == 0) return;

            using (var client = new HttpClient())
            {
                var auth = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Build sysparm_query → "sys_idIN id1,id2,id3"
                string query = "sys_idIN" + string.Join(",", sysIds);

                // Only request the fields we care about
                string fields = "number,state,sys_id";

                // Build URL: /api/now/table/incident?sysparm_query=...&sysparm_fields=[...]
                string url = $"{instanceUrl}/api/now/table/incident?sysparm_query={Uri.EscapeDataString(query)}&sysparm_fields={fields}";

                // One GET covers the whole list. For example, ids a1 and b2 give sys_idINa1,b2,
                // which EscapeDataString turns into sys_idINa1%2Cb2, while the fields list is sent
                // unescaped.
                var response = await client.GetAsync(url);
                response.EnsureSuccessStatusCode();

                var resultJson = await response.Content.ReadAsStringAsync();
                var result = JObject.Parse(resultJson);
                var records = result["result"];

                // Each element of the result array is one matching incident, so ids with no record
                // print nothing.
                foreach (var r in records)
                {
                    string number = r["number"]?.ToString();
                    string state = r["state"]?.ToString();
                    string sysId = r["sys_id"]?.ToString();

                    Console.WriteLine($"Incident {number} ({sysId}) status/state: {state}");
                }
            }
        }

    }
}
