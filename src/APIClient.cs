using nsoftware.IPWorks;
using System.Net.Http.Headers;
using System.Text;

namespace RalraVel
{
    /// <summary>
    /// Client of the host's REST API at https://host:port/api2/json. The host's certificate is
    /// accepted as it is, because a host keeps its self-signed one by default. Every call returns the
    /// body of the answer (callers read its "data"), or null (0, false) on any failure.
    /// </summary>
    public class APIClient
    {
        private readonly HttpClient _client;
        private readonly string _baseUrl;

        public APIClient(string host, string port)
        {
            _baseUrl = "https://" + host + ":" + port + "/api2/json";
            HttpClientHandler handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            handler.UseCookies = false;
            _client = new HttpClient(handler);
        }

        /// <summary>
        /// Sends one request; the ticket goes as cookie, and its CSRF token on anything but GET.
        /// Returns the status and the body, or (0, null) when no answer came.
        /// </summary>
        private (int, string?) Send(HttpMethod method, string path, ApiTicket? ticket, HttpContent? content = null)
        {
            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(method, _baseUrl + path);
                request.Content = content;
                if (ticket != null)
                {
                    request.Headers.Add("Cookie", "PVEAuthCookie=" + ticket.Ticket);
                    if (method != HttpMethod.Get)
                    {
                        request.Headers.Add("CSRFPreventionToken", ticket.CSRFPreventionToken);
                    }
                }
                using HttpResponseMessage response = _client.Send(request);
                string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return ((int)response.StatusCode, body);
            }
            catch (Exception ex)
            {
                GlobalFuntions.WriteLog("API " + method + " " + path + " EX: " + ex.Message);
                return (0, null);
            }
        }

        /// <summary>
        /// The body of a successful answer, else null.
        /// </summary>
        private string? Call(HttpMethod method, string path, ApiTicket ticket, HttpContent? content = null)
        {
            (int status, string? body) = Send(method, path, ticket, content);
            return status >= 200 && status < 300 ? body : null;
        }

        /// <summary>
        /// The body parsed, or null.
        /// </summary>
        private static JSON? Parse(string? body)
        {
            return body == null ? null : JSONManager.ParseJSONFromString(body);
        }

        /// <summary>
        /// The text at the path (by default $.data) of a parsed body, or null.
        /// </summary>
        private static string? DataText(JSON? json, string xpath = "$.data")
        {
            if (json != null && json.TryXPath(xpath))
            {
                return json.XText;
            }
            return null;
        }

        private static string? DataText(string? body, string xpath = "$.data")
        {
            return DataText(Parse(body), xpath);
        }

        private static string Part(string value)
        {
            return Uri.EscapeDataString(value);
        }

        private static HttpContent Form(params (string, string)[] fields)
        {
            return new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
        }

        private static HttpContent Json(string text)
        {
            return new StringContent(text, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Asks for a ticket. On a refusal, errorCode gets the HTTP status and error its reason; when
        /// no answer came both stay null.
        /// </summary>
        public bool Login(string username, string password, ref ApiTicket ticket, ref string errorCode, ref string error)
        {
            (int status, string? body) = Send(HttpMethod.Post, "/access/ticket", null, Form(("username", username), ("password", password)));
            if (status >= 200 && status < 300)
            {
                JSON? json = Parse(body);
                string? value = DataText(json, "$.data.ticket");
                if (value != null)
                {
                    ticket.Ticket = value;
                    ticket.CSRFPreventionToken = DataText(json, "$.data.CSRFPreventionToken") ?? string.Empty;
                    ticket.Username = DataText(json, "$.data.username") ?? username;
                    return true;
                }
            }
            if (status != 0)
            {
                errorCode = status.ToString();
                error = "Login refused by the host (HTTP " + status + ")";
            }
            return false;
        }

        /// <summary>
        /// The host's version, e.g. "8.2.4".
        /// </summary>
        public string? GetVersion(ApiTicket ticket)
        {
            return DataText(Call(HttpMethod.Get, "/version", ticket), "$.data.version");
        }

        public string? GetAllNodes(ApiTicket ticket)
        {
            return Call(HttpMethod.Get, "/nodes", ticket);
        }

        public string? GetVMList(string node, ApiTicket ticket)
        {
            return Call(HttpMethod.Get, "/nodes/" + Part(node) + "/qemu", ticket);
        }

        public string? GetVirtualMachineConfig(string node, string vmid, ApiTicket ticket)
        {
            return Call(HttpMethod.Get, "/nodes/" + Part(node) + "/qemu/" + Part(vmid) + "/config", ticket);
        }

        public string? GetVirtualMachineStatus(string node, string vmid, ApiTicket ticket)
        {
            return Call(HttpMethod.Get, "/nodes/" + Part(node) + "/qemu/" + Part(vmid) + "/status/current", ticket);
        }

        /// <summary>
        /// The volume's attributes (format, path, size, used).
        /// </summary>
        public string? GetDiskInfo(string node, string storage, string volume, ApiTicket ticket)
        {
            return Call(HttpMethod.Get, "/nodes/" + Part(node) + "/storage/" + Part(storage) + "/content/" + Part(storage + ":" + volume), ticket);
        }

        public string? GetNodeStorage(ApiTicket ticket, string node)
        {
            return Call(HttpMethod.Get, "/nodes/" + Part(node) + "/storage", ticket);
        }

        /// <summary>
        /// Starts the snapshot; returns the task id (UPID).
        /// </summary>
        public string? MakeSnaphot(string node, string vmid, string name, bool vmstate, ApiTicket ticket)
        {
            return DataText(Call(HttpMethod.Post, "/nodes/" + Part(node) + "/qemu/" + Part(vmid) + "/snapshot", ticket, Form(("snapname", name), ("vmstate", vmstate ? "1" : "0"))));
        }

        /// <summary>
        /// Starts the removal of the snapshot; returns the task id (UPID).
        /// </summary>
        public string? RemoveSnapshot(string node, string vmid, string name, ApiTicket ticket)
        {
            return DataText(Call(HttpMethod.Delete, "/nodes/" + Part(node) + "/qemu/" + Part(vmid) + "/snapshot/" + Part(name), ticket));
        }

        /// <summary>
        /// Polls the task until it has stopped. True when it ended with "OK"; exitStatus gets its
        /// exit text.
        /// </summary>
        public bool WaitForTaskCompletion(string operation, string upid, string node, ApiTicket ticket, ref string exitStatus)
        {
            while (true)
            {
                JSON? body = Parse(Call(HttpMethod.Get, "/nodes/" + Part(node) + "/tasks/" + Part(upid) + "/status", ticket));
                string? status = DataText(body, "$.data.status");
                if (status == null)
                {
                    GlobalFuntions.WriteLog(operation + ": status of task " + upid + " not available");
                    return false;
                }
                if (status == "stopped")
                {
                    exitStatus = DataText(body, "$.data.exitstatus") ?? string.Empty;
                    return exitStatus == "OK";
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// The next free VM id, or 0.
        /// </summary>
        public int GetVMNextID(ApiTicket ticket, string node)
        {
            int id = 0;
            int.TryParse(DataText(Call(HttpMethod.Get, "/cluster/nextid", ticket)), out id);
            return id;
        }

        /// <summary>
        /// Creates a VM from the written JSON; returns the task id (UPID).
        /// </summary>
        public string? CreateVm(ApiTicket ticket, string node, JSON config)
        {
            config.Flush();
            return DataText(Call(HttpMethod.Post, "/nodes/" + Part(node) + "/qemu", ticket, Json(config.OutputData)));
        }

        /// <summary>
        /// Allocates a volume on the storage; returns its id, e.g. "local-lvm:vm-105-disk-0".
        /// </summary>
        public string? CreateLvmDisk(string node, string storage, int vmid, string json, ApiTicket ticket)
        {
            return DataText(Call(HttpMethod.Post, "/nodes/" + Part(node) + "/storage/" + Part(storage) + "/content", ticket, Json(json)));
        }

        /// <summary>
        /// Sets the written properties in the VM's config; returns the task id (UPID).
        /// </summary>
        public string? EditVM(ApiTicket ticket, string node, int vmid, JSON config)
        {
            config.Flush();
            return DataText(Call(HttpMethod.Post, "/nodes/" + Part(node) + "/qemu/" + vmid + "/config", ticket, Json(config.OutputData)));
        }
    }
}
