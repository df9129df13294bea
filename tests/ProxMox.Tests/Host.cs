using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace ProxMox.Tests;

/// <summary>
/// The host's API stand-in on a free port, over a fresh copy of the example state, beside the SSH
/// side that stubs/setup.sh started.
/// </summary>
public sealed class Host : IDisposable
{
    public const string StatePath = "/var/lib/pve-standin/state.json";
    public const string QmLog = "/var/lib/pve-standin/qm-calls.log";
    /// <summary>
    /// Each SSH setting can be overridden by an environment variable and falls back to the default
    /// given here.
    /// </summary>
    public static readonly string SshUser = Environment.GetEnvironmentVariable("PVE_SSH_USER") ?? "pvebackup";
    public static readonly string SshPassword = Environment.GetEnvironmentVariable("PVE_SSH_PASSWORD") ?? "backup-secret";
    public static readonly string SshPort = Environment.GetEnvironmentVariable("PVE_SSH_PORT") ?? "2222";

    readonly Process _process;
    public readonly int Port;

    public Host()
    {
        // Overwrites whatever state an earlier run left, so each fixture starts from the example.
        File.Copy(Path.Combine(Paths.Root, "stubs", "pve-state.json"), StatePath, true);
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _process = Process.Start(new ProcessStartInfo("dotnet", $"{Paths.Build("stubs/PveHost", "PveHost.dll")} {Port} {StatePath}"))!;
        // Up to 100 connection attempts 100 ms apart, about 10 s, before giving up.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using TcpClient client = new("127.0.0.1", Port);
                return;
            }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("the API stand-in did not start");
    }

    /// <summary>
    /// The default password is the one Api signs in with; tests pass another one to get a refused
    /// login.
    /// </summary>
    public JsonObject Login(string password = "pve-secret") => new()
    {
        ["op"] = "DoLogin", ["host"] = "127.0.0.1", ["port"] = Port.ToString(), ["username"] = "root@pam", ["password"] = password,
        ["AccountSSH"] = new JsonObject { ["username"] = SshUser, ["password"] = SshPassword, ["port"] = SshPort },
    };

    /// <summary>The program, logged in, with its log in a folder of its own.</summary>
    public Agent LoggedIn(out string log, JsonObject? login = null)
    {
        // Each call gets a new temp folder, so every agent writes its own op.log.
        log = Path.Combine(Paths.TempDir(), "op.log");
        Agent agent = new();
        login ??= Login();
        // A caller's login object is changed in place to carry filelog.
        login["filelog"] = log;
        // The login must succeed before the agent is handed out.
        Assert.Equal("1", (string?)agent.Reply(login)["result"]);
        return agent;
    }

    public static JsonObject State() => JsonNode.Parse(File.ReadAllText(StatePath))!.AsObject();

    /// <summary>A request of the test's own to the host's API, as root@pam; returns the answer's data.</summary>
    public JsonNode? Api(HttpMethod method, string path, JsonObject? body = null)
    {
        using HttpClient client = new(new HttpClientHandler { UseCookies = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
        {
            // The trailing slash keeps api2/json when relative paths resolve; without it,
            // "access/ticket" would replace the json segment.
            BaseAddress = new Uri($"https://127.0.0.1:{Port}/api2/json/"),
        };
        JsonObject credentials = new() { ["username"] = "root@pam", ["password"] = "pve-secret" };
        // A new ticket is taken on every call, so no sign-in state is kept between calls.
        JsonNode ticket = Send(client, new HttpRequestMessage(HttpMethod.Post, "access/ticket"), credentials)!;
        HttpRequestMessage request = new(method, path);
        // The ticket travels as a cookie, and the CSRF token as a header next to it.
        request.Headers.Add("Cookie", "PVEAuthCookie=" + ticket["ticket"]);
        request.Headers.Add("CSRFPreventionToken", (string?)ticket["CSRFPreventionToken"]);
        return Send(client, request, body);
    }

    static JsonNode? Send(HttpClient client, HttpRequestMessage request, JsonObject? body)
    {
        if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        HttpResponseMessage response = client.Send(request);
        // Any non-success status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        // Proxmox-style answers wrap their payload in a data field; only that part is returned.
        return JsonNode.Parse(response.Content.ReadAsStream())!["data"];
    }

    public void Dispose() => _process.Kill();
}

/// <summary>
/// Ties the name "host" to one shared Host fixture, which xUnit creates for the first test in the
/// collection and disposes after the last.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<Host> { }
