/*
 * Fetches three iDRAC Redfish resources over HTTP, with Basic authentication when a username is
 * set, parses each as JSON and walks the whole tree. It adds a Fault for every object whose
 * Status.Health is Warning or Critical. Scan owns the single HttpClient and catches failures per
 * resource, so one failed fetch or parse marks the result incomplete while the others still run.
 * Collect does the recursive walk, and Text supplies the names.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace PowerEdgeMonitor
{
    /// <summary>
    /// Reads hardware health from the iDRAC's Redfish API: every object whose Status.Health is
    /// Warning or Critical, at any depth of the system, thermal and power resources.
    /// </summary>
    internal static class RedfishCollector
    {
        static readonly string[] Resources =
        {
            "/redfish/v1/Systems/System.Embedded.1",
            "/redfish/v1/Chassis/System.Embedded.1/Thermal",
            "/redfish/v1/Chassis/System.Embedded.1/Power"
        };

        public static ScanResult Scan(Settings settings)
        {
            ScanResult result = new ScanResult();
            string url = settings.Get("Redfish", "Url", "").TrimEnd('/');
            string user = settings.Get("Redfish", "Username", "");
            int read = 0;
            using (HttpClient client = new HttpClient())
            {
                if (user.Length > 0)
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + settings.Get("Redfish", "Password", ""))));
                foreach (string resource in Resources)
                {
                    try
                    {
                        // Checked inside the loop, so an empty Url gives each of the three
                        // resources its own diagnostic and an incomplete result rather than an
                        // exception.
                        if (url.Length == 0) throw new InvalidOperationException("Redfish Url not configured");
                        // The last path segment (System.Embedded.1, Thermal or Power) labels the
                        // resource in fault keys.
                        string name = resource.Substring(resource.LastIndexOf('/') + 1);
                        using (JsonDocument document = JsonDocument.Parse(client.GetStringAsync(url + resource).GetAwaiter().GetResult()))
                            Collect(document.RootElement, name, name, result);
                        // Counts resources that were fetched and parsed, not faults found.
                        read++;
                    }
                    catch (Exception ex)
                    {
                        // One unreadable resource leaves the scan incomplete, but the others are still read.
                        result.Complete = false;
                        result.Diagnostics.Add("Redfish " + resource + ": " + ex.Message);
                    }
                }
            }
            result.Information.Add("Redfish: " + read + " of " + Resources.Length + " resources read");
            return result;
        }

        static void Collect(JsonElement element, string resource, string holder, ScanResult result)
        {
            if (element.ValueKind == JsonValueKind.Array)
            {
                // Array members keep the holder, so an unnamed member of a "Redundancy" array is
                // reported as Redundancy.
                foreach (JsonElement member in element.EnumerateArray()) Collect(member, resource, holder, result);
                return;
            }
            if (element.ValueKind != JsonValueKind.Object) return;
            JsonElement status, health;
            // ValueEquals is an exact, case-sensitive match, so OK and every other health value
            // are passed over.
            if (element.TryGetProperty("Status", out status) && status.ValueKind == JsonValueKind.Object &&
                status.TryGetProperty("Health", out health) && (health.ValueEquals("Warning") || health.ValueEquals("Critical")))
            {
                // Example: an unnamed Power entry inside Redundancy gives key
                // "redfish/Power/Redundancy", severity Critical and detail "Redundancy: Critical".
                string name = Text(element, "Name") ?? Text(element, "MemberId") ?? holder;
                result.Faults.Add(new Fault
                {
                    Key = "redfish/" + resource + "/" + name,
                    Severity = health.GetString(),
                    Detail = name + ": " + health.GetString()
                });
            }
            // Recursion also continues below a matching object, so nested components with their
            // own Status are reported separately.
            foreach (JsonProperty property in element.EnumerateObject()) Collect(property.Value, resource, property.Name, result);
        }

        static string Text(JsonElement element, string property)
        {
            JsonElement value;
            // Returns null for a missing or non-string property, which lets the ?? chain fall
            // through to the next name.
            return element.TryGetProperty(property, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}
