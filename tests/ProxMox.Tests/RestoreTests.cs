/*
 * Tests the REVM restore operation. Each success test first runs a full backup through the same
 * agent, then restores it as a new VM. It checks the reply, the VM config in Host.State(), and
 * that the restored disk matches the backed-up file byte for byte. Revm builds the request that
 * other test classes also use. NextId predicts the id the restore should get. The last test sends
 * incomplete requests and checks that each missing piece gives its own error code.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace ProxMox.Tests;

[Collection("host")]
public class RestoreTests(Host host)
{
    /// <summary>
    /// Both strings are disk lines as they appear in a VM config; after a restore, the test expects
    /// the same line with the new VM id in place of the old one.
    /// </summary>
    const string WebDisk0 = "local:100/vm-100-disk-0.qcow2,iothread=1,size=1M";
    const string DbDisk0 = "local-lvm:vm-101-disk-0,size=4M";

    /// <summary>A full backup of the VM's one named disk, through the program; returns its folder.</summary>
    static string Backup(Agent agent, string vmid, string diskConfig)
    {
        string dest = Paths.TempDir();
        JsonObject request = BackupTests.Bkvm(dest, vmid, maxCopies: "1");
        // Replacing "disks" limits the backup to this one disk, and the restore tests then read it
        // from the returned folder as the file "scsi0".
        request["disks"] = new JsonArray(new JsonObject { ["info"] = diskConfig });
        Assert.Equal("1", (string?)agent.Reply(request)["result"]);
        return Path.Combine(dest, vmid, "001");
    }

    /// <summary>
    /// The default target is directory storage "local", which gets PathToRestore "/var/lib/vz"; any
    /// other storage gets an empty path.
    /// </summary>
    public static JsonObject Revm(string? backupPath, string storage = "local", string info = WebDisk0, string format = "qcow2")
    {
        JsonObject request = new()
        {
            ["op"] = "REVM", ["node"] = "pve", ["vmname"] = "restored", ["backuppath"] = backupPath, ["backuptype"] = "F",
            ["disks"] = new JsonArray(new JsonObject
            {
                ["name"] = "scsi0", ["info"] = info, ["format"] = format, ["disktype"] = "SCSI",
                ["StorageToRestore"] = storage, ["PathToRestore"] = storage == "local" ? "/var/lib/vz" : "", ["path"] = "",
            }),
        };
        // A null path removes the key instead of sending a JSON null; error code 5 is tested this
        // way.
        if (backupPath == null) request.Remove("backuppath");
        return request;
    }

    static string NextId()
    {
        // Returns the lowest unused VM id from 100 upward; for example, if ids 100 and 101 exist,
        // it returns "102".
        JsonObject vms = Host.State()["vms"]!.AsObject();
        int id = 100;
        while (vms.ContainsKey(id.ToString())) id++;
        return id.ToString();
    }

    [Fact]
    public void RestoresAFullBackupAsANewVmOnDirectoryStorage()
    {
        using Agent agent = host.LoggedIn(out string log);
        string backup = Backup(agent, "100", WebDisk0);
        // Read after the backup and before the restore, so it is the id the restore should take.
        string id = NextId();

        // Collects every line up to the final response; the last line holds the result and the new
        // VM id.
        List<JsonObject> lines = agent.Exchange(Revm(backup));

        Assert.Equal(("1", id), ((string?)lines[^1]["result"], (string?)lines[^1]["vm"]));
        Assert.Contains(lines, l => (string?)l["command"] == "INFOSTATUS");
        Assert.Contains(lines, l => (string?)l["command"] == "PROGOP");
        // The one disk in the request should produce exactly one UPLOADOK.
        Assert.Single(lines, l => (string?)l["command"] == "UPLOADOK");
        JsonObject config = Host.State()["vms"]![id]!["config"]!.AsObject();
        Assert.Equal("restored", (string?)config["name"]);
        Assert.Equal("order=scsi0", (string?)config["boot"]);
        Assert.Equal("virtio-scsi-single", (string?)config["scsihw"]);
        Assert.Equal("2", config["cores"]!.ToJsonString());
        Assert.False(config.ContainsKey("vmgenid") || config.ContainsKey("digest") || config.ContainsKey("scsi1"));
        Assert.Equal($"local:{id}/vm-{id}-disk-0.qcow2,iothread=1,size=1M", (string?)config["scsi0"]);
        Assert.Equal(File.ReadAllBytes(Path.Combine(backup, "scsi0")), File.ReadAllBytes($"/var/lib/vz/images/{id}/vm-{id}-disk-0.qcow2"));
        var uploaded = Paths.Ini(log)["UploadedFiles"];
        // 1048576 is the size=1M from WebDisk0 in bytes; File1 holds path|size|VM name.
        Assert.Equal(("1", Path.Combine(backup, "scsi0") + "|1048576|restored"), (uploaded["Total"], uploaded["File1"]));
    }

    [Fact]
    public void RestoresToLocalLvmThroughANewVolumeWrittenByDd()
    {
        using Agent agent = host.LoggedIn(out _);
        string backup = Backup(agent, "101", DbDisk0);
        string id = NextId();

        JsonObject reply = agent.Reply(Revm(backup, "local-lvm", DbDisk0, "raw"));

        Assert.Equal(("1", id), ((string?)reply["result"], (string?)reply["vm"]));
        Assert.Equal($"local-lvm:vm-{id}-disk-0,size=4M", (string?)Host.State()["vms"]![id]!["config"]!["scsi0"]);
        // On local-lvm the restored disk is the volume under /dev/pve, so the test compares its
        // bytes directly.
        Assert.Equal(File.ReadAllBytes(Path.Combine(backup, "scsi0")), File.ReadAllBytes($"/dev/pve/vm-{id}-disk-0"));
    }

    [Fact]
    public void RefusesMissingFilesDisksNameAndPaths()
    {
        string empty = Paths.TempDir();
        using Agent agent = host.LoggedIn(out _);
        JsonObject noDisks = Revm(empty);
        noDisks["disks"] = new JsonArray();
        JsonObject noName = Revm(empty);
        noName.Remove("vmname");

        // The order of codes: a folder with no backup files gives 19, an empty disk list gives 18,
        // no VM name gives 7, no backup path gives 5, and a folder that does not exist gives 20.
        Assert.Equal("19", (string?)agent.Reply(Revm(empty))["errorcode"]);
        Assert.Equal("18", (string?)agent.Reply(noDisks)["errorcode"]);
        Assert.Equal("7", (string?)agent.Reply(noName)["errorcode"]);
        Assert.Equal("5", (string?)agent.Reply(Revm(null))["errorcode"]);
        Assert.Equal("20", (string?)agent.Reply(Revm(Path.Combine(empty, "missing")))["errorcode"]);
    }
}
