/*
 * Talks to the Keygen licensing REST API through one shared HttpClient. Every request goes through
 * SendAsync, which sends the license key as a License authorization header and returns the HTTP
 * status with the body parsed as JSON. GetLicenseInfoAsync only reads a key's validation result
 * and metadata. ActivateAsync runs a fixed sequence: validate the key, read its policy to learn
 * whether it floats, create or reuse a machine for the fingerprint, ping that machine when
 * heartbeats are required, then register the current OS process. The ping and delete wrappers
 * return the raw status and JSON so callers can classify the outcome themselves.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoPropertySync.Licensing
{
    // Minimal client for the Keygen.sh v1 REST API. Only the endpoints Facet
    // needs are implemented.
    internal sealed class KeygenClient
    {
        private const string AccountId = "00000000-0000-0000-0000-000000000000";
        // FACET_LICENSE_URL points the client at another server (a local one for runs and tests).
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("FACET_LICENSE_URL") ?? $"https://api.keygen.sh/v1/accounts/{AccountId}";

        /// <summary>
        /// One static client is shared by every call, so connections are reused and its default
        /// headers apply to every request.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            // A request that runs past 15 seconds surfaces from SendAsync as a cancellation
            // exception, not as a status code.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // The API uses JSON:API, so that media type is requested for every response.
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/vnd.api+json"));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Facet-Rhino-Plugin/1.0");
            return client;
        }

        // Read-only details for the details tooltip: expiry, valid state and the
        // create-time metadata (user email, product, seats, source). Never binds
        // or mutates anything. ConnectionOk is false only on a transport failure.
        public sealed class LicenseInfo
        {
            public bool ConnectionOk;
            public bool Valid;
            public string Code;
            /// <summary>
            /// Converted to UTC; stays null when the response has no parseable expiry.
            /// </summary>
            public DateTime? ExpiryUtc;
            public string Email;
            public string Product;
            /// <summary>
            /// Kept exactly as the metadata text, so no numeric parsing happens here.
            /// </summary>
            public string Seats;
            public string Source;
        }

        /// <summary>
        /// Posts the key to validate-key with no fingerprint and copies out meta.valid, meta.code,
        /// expiry and metadata; missing fields leave false, an empty code or null instead of
        /// throwing.
        /// </summary>
        public async Task<LicenseInfo> GetLicenseInfoAsync(string licenseKey)
        {
            var info = new LicenseInfo();
            var payload = JObject.FromObject(new { meta = new { key = licenseKey } });
            // The HTTP status is ignored and only the body decides the result, so a rejected key
            // still yields ConnectionOk true with Valid false and the server's code.
            var (_, json) = await SendAsync(HttpMethod.Post, "/licenses/actions/validate-key", licenseKey, payload).ConfigureAwait(false);
            if (json == null)
                return info;                      // connection error

            info.ConnectionOk = true;
            // A missing or null valid flag counts as invalid.
            info.Valid = json["meta"]?["valid"]?.Value<bool?>() ?? false;
            info.Code  = json["meta"]?["code"]?.ToString() ?? "";

            var attrs = json["data"]?["attributes"];
            var expiry = attrs?["expiry"]?.ToString();
            // RoundtripKind reads a string ending in Z as UTC, so ToUniversalTime does not shift
            // it by the local offset; an unparseable string leaves ExpiryUtc null.
            if (!string.IsNullOrEmpty(expiry) &&
                DateTime.TryParse(expiry, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiryDt))
                info.ExpiryUtc = expiryDt.ToUniversalTime();   // null = perpetual

            var md = attrs?["metadata"];               // present on paid keys
            info.Email   = md?["email"]?.ToString();
            info.Product = md?["product"]?.ToString();
            info.Seats   = md?["seats"]?.ToString();
            info.Source  = md?["source"]?.ToString();
            return info;
        }

        // Validate a key for this machine fingerprint and bind it: fetch the
        // license + its policy (floating), then ensure a machine + process exist
        // for this fingerprint.
        public async Task<ActivationOutcome> ActivateAsync(string licenseKey, string fingerprint)
        {
            // Each early return sets Result and usually RawCode; Approved is only reached after a
            // machine id has been obtained.
            var result = new ActivationOutcome();

            // 1) Validate the license key (no ?include — the response is small).
            var valPayload = JObject.FromObject(new
            {
                meta = new { key = licenseKey }
            });
            var valResponse = await SendAsync(HttpMethod.Post, "/licenses/actions/validate-key", licenseKey, valPayload).ConfigureAwait(false);
            var valJson = valResponse.Json;
            if (valJson == null) { result.Result = ActivationResult.ConnectionError; return result; }

            var code    = valJson["meta"]?["code"]?.ToString() ?? "";
            // data is cast to JObject, so a null or array data gives a null id, and activation
            // then ends as InvalidKey.
            var licenseId = (valJson["data"] as JObject)?["id"]?.ToString();
            // The accepted set covers codes about machines, processes, heartbeats and resource
            // limits, which the binding steps below handle or report; any other code, or an empty
            // one, stops activation here.
            if (!IsAcceptableValidationCode(code) || string.IsNullOrEmpty(licenseId))
            {
                result.Result = ActivationResult.InvalidKey;
                // An empty code means the body had no meta.code, and it is recorded as
                // CONNECTION_ERROR.
                result.RawCode = string.IsNullOrEmpty(code) ? "CONNECTION_ERROR" : code;
                return result;
            }

            // 2) Fetch the license again with its policy included, to learn
            //    floating vs node-locked.
            var polResponse = await SendAsync(HttpMethod.Get, $"/licenses/{licenseId}?include=policy", licenseKey).ConfigureAwait(false);
            // The policy is taken to be the first included resource; if the body or the included
            // array is missing, floating defaults to false.
            var included = polResponse.Json?["included"] as JArray;
            bool floating = included?[0]?["attributes"]?["floating"]?.Value<bool>() ?? false;
            result.IsFloating = floating;

            // 3) Create a machine for this fingerprint. If the fingerprint is
            //    already taken, reuse that machine unless it is DEAD; a dead one is
            //    deleted and creation is tried once more.
            string machineId = null;
            // Starts from the policy's floating flag so the ping decision still has a value when
            // the server omits requireHeartbeat.
            bool heartbeatRequired = floating;
            // At most two passes: the second runs only after the first found a DEAD machine with
            // this fingerprint and deleted it, so creation is retried once and deletions cannot
            // repeat without end.
            for (int pass = 0; pass < 2 && machineId == null; pass++)
            {
                var machinePayload = JObject.FromObject(new
                {
                    data = new
                    {
                        type = "machines",
                        attributes = new { fingerprint = fingerprint },
                        relationships = new
                        {
                            license = new
                            {
                                data = new { type = "licenses", id = licenseId }
                            }
                        }
                    }
                });
                var (status, json) = await SendAsync(HttpMethod.Post, "/machines", licenseKey, machinePayload).ConfigureAwait(false);

                // 200 and 201 both count as created; the machine's own requireHeartbeat replaces
                // the floating default when present.
                if (status == 201 || status == 200)
                {
                    machineId = json?["data"]?["id"]?.ToString();
                    heartbeatRequired = json?["data"]?["attributes"]?["requireHeartbeat"]?.Value<bool?>() ?? floating;
                    break;
                }

                // Only a 422 can mean the fingerprint is taken; any other status fails with the
                // first error code, or HTTP_ plus the status, such as HTTP_500.
                if (status != 422)
                {
                    result.Result = ActivationResult.UnknownError;
                    result.RawCode = FirstErrorCode(json) ?? ("HTTP_" + status);
                    return result;
                }

                string nodeErrorCode = FirstErrorCode(json);
                // Any other 422 code, including a null one, is treated as a seat denial.
                if (nodeErrorCode != "FINGERPRINT_TAKEN")
                {
                    result.Result = ActivationResult.DeniedSeats;
                    result.RawCode = nodeErrorCode;
                    return result;
                }

                var listResponse = await SendAsync(
                    HttpMethod.Get,
                    $"/machines?fingerprint={Uri.EscapeDataString(fingerprint)}",
                    licenseKey).ConfigureAwait(false);

                // The first machine in the fingerprint search is used; a missing data array or id
                // ends with NO_MACHINE_ID.
                var machineData = (listResponse.Json?["data"] as JArray)?[0];
                var candidateId = machineData?["id"]?.ToString();
                var heartbeatStatus = machineData?["attributes"]?["heartbeatStatus"]?.ToString();

                if (string.IsNullOrEmpty(candidateId))
                {
                    result.Result = ActivationResult.UnknownError;
                    result.RawCode = "NO_MACHINE_ID";
                    return result;
                }

                // Any heartbeat status other than DEAD, including a missing one, adopts the
                // existing machine.
                if (heartbeatStatus != "DEAD")
                {
                    machineId = candidateId;
                    heartbeatRequired =
                        machineData?["attributes"]?["requireHeartbeat"]?.Value<bool?>() ?? floating;
                    break;
                }

                // Deletion errors are swallowed and the next pass's create decides; if the machine
                // is still DEAD on the second pass, the loop ends with no id and the check after
                // it returns NO_MACHINE_ID.
                try
                {
                    await SendAsync(HttpMethod.Delete, $"/machines/{candidateId}", licenseKey).ConfigureAwait(false);
                }
                catch { }
            }

            // Also reached when a create succeeded but its response carried no id.
            if (string.IsNullOrEmpty(machineId))
            {
                result.Result = ActivationResult.UnknownError;
                result.RawCode = "NO_MACHINE_ID";
                return result;
            }

            result.MachineId = machineId;
            result.MachineNeedsHeartbeat = heartbeatRequired;

            // Ping the machine right away so its heartbeat is started before the
            // process is registered.
            if (heartbeatRequired)
            {
                // The ping result and any exception are ignored, and process registration goes
                // ahead either way.
                try
                {
                    await PingMachineAsync(licenseKey, machineId).ConfigureAwait(false);
                }
                catch { }
            }

            // Establish the Keygen process liveness object for this Rhino process.
            var processId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            // Ties a new process to the machine id and carries the current OS pid as a string,
            // which the PID_TAKEN lookup compares as text.
            var processPayload = JObject.FromObject(new
            {
                data = new
                {
                    type = "processes",
                    attributes = new { pid = processId },
                    relationships = new
                    {
                        machine = new
                        {
                            data = new { type = "machines", id = machineId }
                        }
                    }
                }
            });
            var (processStatus, processJson) = await SendAsync(HttpMethod.Post, "/processes", licenseKey, processPayload).ConfigureAwait(false);

            // The returned process id is what PingProcessAsync and DeleteProcessAsync later take.
            if (processStatus == 201 || processStatus == 200)
            {
                result.ProcessId = processJson?["data"]?["id"]?.ToString();
                result.Result = ActivationResult.Approved;
                return result;
            }

            var errCode = FirstErrorCode(processJson);
            // PID_TAKEN still counts as approved: up to 100 of the machine's processes are scanned
            // for the same pid, and if none matches or the lookup throws, ProcessId stays null.
            if (errCode == "PID_TAKEN")
            {
                // A process with this PID already exists on our machine: look it
                // up and adopt it.
                try
                {
                    var findResponse = await SendAsync(HttpMethod.Get,
                        $"/processes?machine={Uri.EscapeDataString(machineId)}&limit=100", licenseKey).ConfigureAwait(false);
                    if (findResponse.Json?["data"] is JArray list)
                    {
                        foreach (var p in list)
                        {
                            if (p?["attributes"]?["pid"]?.ToString() == processId)
                            {
                                result.ProcessId = p["id"]?.ToString();
                                break;
                            }
                        }
                    }
                }
                catch { }
                result.Result = ActivationResult.Approved;
                return result;
            }

            // Process limits are reported as seat denials, with the server code kept in RawCode.
            if (errCode == "MACHINE_PROCESS_LIMIT_EXCEEDED" || errCode == "PROCESS_LIMIT_EXCEEDED")
            {
                result.Result = ActivationResult.DeniedSeats;
                result.RawCode = errCode;
                return result;
            }

            // Policies without process objects still approve, leaving ProcessId null.
            if (errCode == "NOT_SUPPORTED" || errCode == "PROCESSES_NOT_SUPPORTED")
            {
                // Policy doesn't use process objects — fine.
                result.Result = ActivationResult.Approved;
                return result;
            }

            // Any other outcome is unknown, with the error code, or for example HTTP_400 when the
            // body had no errors array.
            result.Result = ActivationResult.UnknownError;
            result.RawCode = errCode ?? ("HTTP_" + processStatus);
            return result;
        }

        // ---- Heartbeat -------------------------------------------------------
        // Returns the raw response so the caller can distinguish "good" pings
        // from "lost authority" (NOT_FOUND/DEAD) from "transient" (5xx/network).
        public Task<(int Status, JObject Json)> PingMachineAsync(string licenseKey, string machineId)
            => SendAsync(HttpMethod.Post, $"/machines/{machineId}/actions/ping", licenseKey);

        /// <summary>
        /// Same raw status and JSON contract as the machine ping, for the process registered by
        /// ActivateAsync.
        /// </summary>
        public Task<(int Status, JObject Json)> PingProcessAsync(string licenseKey, string processId)
            => SendAsync(HttpMethod.Post, $"/processes/{processId}/actions/ping", licenseKey);

        /// <summary>
        /// Removes the process registration; the status is passed back unchanged for the caller to
        /// judge.
        /// </summary>
        public Task<(int Status, JObject Json)> DeleteProcessAsync(string licenseKey, string processId)
            => SendAsync(HttpMethod.Delete, $"/processes/{processId}", licenseKey);

        private static bool IsAcceptableValidationCode(string code)
        {
            return code == "VALID" ||
                   code == "NO_MACHINES" ||
                   code == "NO_MACHINE" ||
                   code == "NO_PROCESSES" ||
                   code == "NO_PROCESS" ||
                   code == "FINGERPRINT_SCOPE_MISMATCH" ||
                   code == "HEARTBEAT_DEAD" ||
                   code == "HEARTBEAT_NOT_STARTED" ||
                   code == "TOO_MANY_MACHINES" ||
                   code == "TOO_MANY_PROCESSES" ||
                   code == "TOO_MANY_CORES" ||
                   code == "TOO_MUCH_MEMORY" ||
                   code == "TOO_MUCH_DISK" ||
                   code == "TOO_MANY_USERS";
        }

        /// <summary>
        /// Reads errors[0].code from a JSON:API error body; returns null when json, errors or code
        /// is missing.
        /// </summary>
        private static string FirstErrorCode(JObject json)
        {
            return json?["errors"]?[0]?["code"]?.ToString();
        }

        /// <summary>
        /// Non-success statuses are returned, not thrown, while transport failures and timeouts
        /// come out as exceptions; Json is null only when the body is not a JSON object, and an
        /// empty body becomes an empty JObject so field lookups still work.
        /// </summary>
        private static async Task<(int Status, JObject Json)> SendAsync(HttpMethod method, string path, string licenseKey, JObject body = null)
        {
            var request = new HttpRequestMessage(method, BaseUrl + path);
            // With no key, the request goes out unauthenticated.
            if (!string.IsNullOrEmpty(licenseKey))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("License", licenseKey);
            if (body != null)
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/vnd.api+json");

            using (var response = await Http.SendAsync(request).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject json = null;
                try { json = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text); }
                catch { /* non-JSON body */ }
                // The status is returned as a plain int, for example 422 for a taken fingerprint,
                // together with whatever JSON was parsed.
                return ((int)response.StatusCode, json);
            }
        }
    }
}
