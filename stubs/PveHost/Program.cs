// Stand-in for a Proxmox VE host's REST API (a real host can't be had here): HTTPS on 127.0.0.1 with
// a self-signed certificate made at start, answering the requests that RalraVel's APIClient makes,
// in the API's shapes, from a state file that it also keeps up to date (snapshots, new VMs, disks
// put into a config, allocated volumes). Volumes are real files: on a "dir" storage under
// <path>/images/<vmid>/ (ISO images under <path>/template/iso/), on an "lvmthin" storage under
// /dev/<vgname>/. Tasks end at once, with exitstatus "OK" or an error text.
// Usage: PveHost <port> <state file>
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

// Each request passes the ticket check before its route, and the login route adds to the tickets
// that this check reads. Routes that change a VM go through RunTask, which applies the change,
// writes the whole state back to the state file only when the change succeeded, and files the
// outcome under a new UPID for the task-status route. The state, tickets and tasks are shared
// between concurrent requests. The VM, id and task routes and the ticket check take stateLock
// around them.
int port = int.Parse(args[0]);
string statePath = args[1];
JsonObject state = JsonNode.Parse(File.ReadAllText(statePath))!.AsObject();
object stateLock = new();
Dictionary<string, string> tickets = new();   // ticket -> CSRF token
Dictionary<string, string> tasks = new();     // UPID -> exit status

using RSA key = RSA.Create(2048);
CertificateRequest request = new("CN=pve-standin", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
SubjectAlternativeNameBuilder san = new();
san.AddIpAddress(IPAddress.Loopback);
san.AddDnsName("localhost");
request.CertificateExtensions.Add(san.Build());
using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
WebApplication app = builder.Build();

// Every call but the login needs the ticket cookie; writes need the ticket's CSRF token too.
app.Use(async (context, next) =>
{
    if (context.Request.Path != "/api2/json/access/ticket")
    {
        string? ticket = context.Request.Cookies["PVEAuthCookie"];
        bool known;
        string? csrf;
        lock (stateLock) known = ticket != null && tickets.TryGetValue(ticket, out csrf) &&
            (HttpMethods.IsGet(context.Request.Method) || context.Request.Headers["CSRFPreventionToken"] == csrf);
        if (!known)
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsJsonAsync(new JsonObject { ["data"] = null });
            return;
        }
    }
    await next();
});

RouteGroupBuilder api = app.MapGroup("/api2/json");

api.MapPost("/access/ticket", async (HttpRequest req) =>
{
    JsonObject p = await Params(req);
    if (Text(p, "username") != (string?)state["user"] || Text(p, "password") != (string?)state["password"])
    {
        return Results.Json(new JsonObject { ["data"] = null }, statusCode: 401);
    }
    string ticket = "PVE:" + state["user"] + ":" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    string csrf = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    lock (stateLock) tickets[ticket] = csrf;
    return Data(new JsonObject { ["username"] = (string?)state["user"], ["ticket"] = ticket, ["CSRFPreventionToken"] = csrf, ["cap"] = new JsonObject() });
});

api.MapGet("/version", () => Data(state["version"]!.DeepClone()));

api.MapGet("/nodes", () => Data(new JsonArray(state["nodes"]!.AsArray().Select(n => (JsonNode)new JsonObject
{
    // In this stub, status is fixed at online and cpu at 0.01, while Proxmox VE reports each
    // node's measured state. maxcpu, memory and uptime come from the machine running this process.
    ["node"] = (string?)n, ["id"] = "node/" + n, ["type"] = "node", ["status"] = "online", ["level"] = "",
    ["maxcpu"] = Environment.ProcessorCount, ["cpu"] = 0.01, ["maxmem"] = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
    ["mem"] = Environment.WorkingSet, ["uptime"] = Environment.TickCount64 / 1000,
}).ToArray())));

api.MapGet("/cluster/nextid", () =>
{
    lock (stateLock)
    {
        int id = 100;
        while (Vms().ContainsKey(id.ToString())) id++;
        return Data(id.ToString());
    }
});

api.MapGet("/nodes/{node}/qemu", (string node) =>
{
    lock (stateLock)
    {
        if (!NodeExists(node)) return Error($"hostname lookup '{node}' failed");
        return Data(new JsonArray(Vms().Where(v => (string?)v.Value!["node"] == node).Select(v => (JsonNode)new JsonObject
        {
            // In this stub, mem, cpu, uptime and traffic are fixed at zero, while Proxmox VE
            // reports live figures for a running VM.
            ["vmid"] = int.Parse(v.Key), ["name"] = (string?)v.Value!["config"]!["name"], ["status"] = (string?)v.Value["status"],
            ["cpus"] = int.Parse(Text(v.Value["config"]!.AsObject(), "cores") ?? "1"),
            ["maxmem"] = long.Parse(Text(v.Value["config"]!.AsObject(), "memory") ?? "512") * 1024 * 1024,
            ["mem"] = 0, ["cpu"] = 0, ["uptime"] = 0, ["netin"] = 0, ["netout"] = 0, ["diskread"] = 0, ["diskwrite"] = 0,
        }).ToArray()));
    }
});

api.MapGet("/nodes/{node}/qemu/{vmid}/config", (string node, string vmid) =>
{
    lock (stateLock)
    {
        JsonObject? vm = Vm(node, vmid);
        if (vm == null) return Error($"Configuration file 'nodes/{node}/qemu-server/{vmid}.conf' does not exist");
        JsonObject config = vm["config"]!.DeepClone().AsObject();
        // In this stub, the digest hashes the stored JSON text of the config, whereas Proxmox VE
        // hashes the VM's configuration file.
        config["digest"] = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(vm["config"]!.ToJsonString()))).ToLowerInvariant();
        return Data(config);
    }
});

api.MapGet("/nodes/{node}/qemu/{vmid}/status/current", (string node, string vmid) =>
{
    lock (stateLock)
    {
        JsonObject? vm = Vm(node, vmid);
        if (vm == null) return Error($"Configuration file 'nodes/{node}/qemu-server/{vmid}.conf' does not exist");
        return Data(new JsonObject
        {
            ["vmid"] = int.Parse(vmid), ["name"] = (string?)vm["config"]!["name"], ["status"] = (string?)vm["status"],
            ["qmpstatus"] = (string?)vm["status"], ["agent"] = Text(vm["config"]!.AsObject(), "agent") == "1" ? 1 : 0,
        });
    }
});

api.MapGet("/nodes/{node}/storage", (string node) =>
{
    if (!NodeExists(node)) return Error($"hostname lookup '{node}' failed");
    return Data(new JsonArray(state["storages"]!.AsObject().Select(s =>
    {
        DriveInfo drive = new(StorageFolder(s.Key)!);
        return (JsonNode)new JsonObject
        {
            // In this stub, active, enabled and shared are fixed, whereas Proxmox VE reports them
            // from each storage's configuration and state.
            ["storage"] = s.Key, ["type"] = (string?)s.Value!["type"], ["content"] = (string?)s.Value["content"],
            ["active"] = 1, ["enabled"] = 1, ["shared"] = 0,
            ["total"] = drive.TotalSize, ["avail"] = drive.AvailableFreeSpace, ["used"] = drive.TotalSize - drive.AvailableFreeSpace,
        };
    }).ToArray()));
});

api.MapGet("/nodes/{node}/storage/{storage}/content/{**volid}", (string node, string storage, string volid) =>
{
    string volume = Uri.UnescapeDataString(volid);
    string? path = VolumePath(volume);
    if (!NodeExists(node) || path == null || !File.Exists(path)) return Error($"volume '{volume}' does not exist");
    long size = new FileInfo(path).Length;
    return Data(new JsonObject { ["format"] = Format(volume), ["path"] = path, ["size"] = size, ["used"] = size });
});

// Allocates a volume: a file of the asked size (in KiB, or with a K, M, G or T suffix).
api.MapPost("/nodes/{node}/storage/{storage}/content", async (string node, string storage, HttpRequest req) =>
{
    JsonObject p = await Params(req);
    string? filename = Text(p, "filename");
    string? vmid = Text(p, "vmid");
    string volid = storage + ":" + (IsLvm(storage) ? filename : vmid + "/" + filename);
    string? path = filename == null || vmid == null ? null : VolumePath(volid);
    long? size = Size(Text(p, "size"));
    if (!NodeExists(node) || path == null || size == null) return Error("unable to allocate volume");
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    using (FileStream file = new(path, FileMode.Create)) file.SetLength(size.Value);
    File.SetUnixFileMode(path, (UnixFileMode)0b110_110_110);
    return Data(volid);
});

api.MapPost("/nodes/{node}/qemu/{vmid}/snapshot", async (string node, string vmid, HttpRequest req) =>
{
    string? name = Text(await Params(req), "snapname");
    return RunTask(node, "qmsnapshot", vmid, () =>
    {
        JsonObject? vm = Vm(node, vmid);
        if (vm == null) return $"VM {vmid} does not exist";
        JsonArray snapshots = (JsonArray)(vm["snapshots"] ??= new JsonArray());
        if (name == null || snapshots.Any(s => (string?)s == name)) return $"snapshot name '{name}' already used";
        snapshots.Add(name);
        return null;
    });
});

api.MapDelete("/nodes/{node}/qemu/{vmid}/snapshot/{name}", (string node, string vmid, string name) => RunTask(node, "qmdelsnapshot", vmid, () =>
{
    JsonObject? vm = Vm(node, vmid);
    if (vm == null) return $"VM {vmid} does not exist";
    JsonNode? snapshot = (vm["snapshots"] as JsonArray)?.FirstOrDefault(s => (string?)s == name);
    if (snapshot == null) return $"snapshot '{name}' does not exist";
    vm["snapshots"]!.AsArray().Remove(snapshot);
    return null;
}));

api.MapGet("/nodes/{node}/tasks/{upid}/status", (string node, string upid) =>
{
    lock (stateLock)
    {
        if (!tasks.TryGetValue(upid, out string? exit)) return Error($"no such task '{upid}'");
        string[] parts = upid.Split(':');
        // In this stub, every known task reads as stopped, because RunTask applies the change
        // before answering. On Proxmox VE, a task reports running until its worker ends.
        return Data(new JsonObject
        {
            ["upid"] = upid, ["node"] = node, ["status"] = "stopped", ["exitstatus"] = exit,
            ["type"] = parts.Length > 5 ? parts[5] : "", ["id"] = parts.Length > 6 ? parts[6] : "", ["user"] = (string?)state["user"],
        });
    }
});

api.MapPost("/nodes/{node}/qemu", async (string node, HttpRequest req) =>
{
    JsonObject p = await Params(req);
    string vmid = Text(p, "vmid") ?? "";
    return RunTask(node, "qmcreate", vmid, () =>
    {
        if (!NodeExists(node) || !int.TryParse(vmid, out _)) return "invalid parameters";
        if (Vms().ContainsKey(vmid)) return $"VM {vmid} already exists";
        p.Remove("node");
        p.Remove("vmid");
        string? missing = MissingVolume(p);
        if (missing != null) return missing;
        Vms()[vmid] = new JsonObject { ["node"] = node, ["status"] = "stopped", ["snapshots"] = new JsonArray(), ["config"] = p };
        return null;
    });
});

api.MapPost("/nodes/{node}/qemu/{vmid}/config", async (string node, string vmid, HttpRequest req) =>
{
    JsonObject p = await Params(req);
    return RunTask(node, "qmconfig", vmid, () =>
    {
        JsonObject? vm = Vm(node, vmid);
        if (vm == null) return $"VM {vmid} does not exist";
        p.Remove("node");
        p.Remove("vmid");
        string? missing = MissingVolume(p);
        if (missing != null) return missing;
        foreach (KeyValuePair<string, JsonNode?> property in p.ToList())
        {
            p.Remove(property.Key);
            vm["config"]![property.Key] = property.Value;
        }
        return null;
    });
});

app.Run();

JsonObject Vms() => state["vms"]!.AsObject();

bool NodeExists(string node) => state["nodes"]!.AsArray().Any(n => (string?)n == node);

JsonObject? Vm(string node, string vmid) => Vms()[vmid] is JsonObject vm && (string?)vm["node"] == node ? vm : null;

bool IsLvm(string storage) => (string?)state["storages"]![storage]?["type"] == "lvmthin";

string? StorageFolder(string storage)
{
    JsonNode? s = state["storages"]![storage];
    return s == null ? null : IsLvm(storage) ? "/dev/" + s["vgname"] : (string?)s["path"];
}

// "local:100/vm-100-disk-0.qcow2" -> <path>/images/100/..., "local:iso/x.iso" -> <path>/template/iso/x.iso,
// "local-lvm:vm-101-disk-0" -> /dev/pve/vm-101-disk-0
string? VolumePath(string volid)
{
    string[] parts = volid.Split(':', 2);
    string? folder = parts.Length == 2 ? StorageFolder(parts[0]) : null;
    if (folder == null || parts[1].Contains("..")) return null;
    if (IsLvm(parts[0])) return parts[1].Contains('/') ? null : Path.Combine(folder, parts[1]);
    return parts[1].StartsWith("iso/") ? Path.Combine(folder, "template", parts[1]) : Path.Combine(folder, "images", parts[1]);
}

string Format(string volid)
{
    string ext = Path.GetExtension(volid).TrimStart('.');
    return ext is "qcow2" or "vmdk" or "iso" ? ext : "raw";
}

// The first disk of the config whose volume has no file, as an error text.
string? MissingVolume(JsonObject config)
{
    foreach (KeyValuePair<string, JsonNode?> property in config)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(property.Key, "^(ide|sata|scsi|virtio|efidisk|tpmstate)[0-9]+$")) continue;
        string volid = (Text(config, property.Key) ?? "").Split(',')[0];
        if (!volid.Contains(':') || volid.StartsWith("none")) continue;
        string? path = VolumePath(volid);
        if (path == null || !File.Exists(path)) return $"volume '{volid}' does not exist";
    }
    return null;
}

long? Size(string? text)
{
    if (string.IsNullOrEmpty(text)) return null;
    char unit = char.ToUpperInvariant(text[^1]);
    int shift = unit switch { 'K' => 10, 'M' => 20, 'G' => 30, 'T' => 40, _ => 10 };
    string number = char.IsDigit(unit) ? text : text[..^1];
    return long.TryParse(number, out long value) ? value << shift : null;
}

// Runs the change at once under the lock, saves the state, and records the task's exit status.
IResult RunTask(string node, string type, string id, Func<string?> change)
{
    lock (stateLock)
    {
        string? error = change();
        if (error == null) File.WriteAllText(statePath, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        string upid = $"UPID:{node}:{Environment.ProcessId:X8}:{tasks.Count:X8}:{DateTimeOffset.Now.ToUnixTimeSeconds():X8}:{type}:{id}:{state["user"]}:";
        tasks[upid] = error ?? "OK";
        return Data(upid);
    }
}

static IResult Data(JsonNode? data) => Results.Json(new JsonObject { ["data"] = data });

static IResult Error(string message) => Results.Json(new JsonObject { ["data"] = null, ["message"] = message + "\n" }, statusCode: 500);

static string? Text(JsonObject o, string name) => o[name] switch
{
    null => null,
    JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
    JsonNode n => n.ToJsonString(),
};

// The parameters of a write, sent as a form or as a JSON object.
static async Task<JsonObject> Params(HttpRequest req)
{
    if (req.HasFormContentType)
    {
        IFormCollection form = await req.ReadFormAsync();
        JsonObject o = new();
        foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> f in form) o[f.Key] = f.Value.ToString();
        return o;
    }
    return await JsonNode.ParseAsync(req.Body) as JsonObject ?? new JsonObject();
}
