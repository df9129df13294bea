using System.Text.Json.Nodes;
using Xunit;

namespace ProxMox.Tests;

/// <summary>
/// Joins the collection whose single Host fixture is built once and handed to each test through the
/// primary constructor; xUnit runs tests of one collection one after another, which the shared
/// state file and qm log rely on.
/// </summary>
[Collection("host")]
public class BackupTests(Host host)
{
    /// <summary>
    /// Disk files of VM 100 in the example state.
    /// </summary>
    const string Disk0 = "/var/lib/vz/images/100/vm-100-disk-0.qcow2";
    const string Disk1 = "/var/lib/vz/images/100/vm-100-disk-1.raw";
    /// <summary>
    /// size=24M is 24 × 1024 × 1024 = 25165824 bytes, the size the download record for scsi1 is
    /// expected to carry.
    /// </summary>
    const string Disk1Config = "local:100/vm-100-disk-1.raw,size=24M";

    /// <summary>
    /// All fields go as strings; by default this is a full (F) backup of VM 100 keeping two copies,
    /// without a snapshot.
    /// </summary>
    public static JsonObject Bkvm(string dest, string vmid = "100", string type = "F", string maxCopies = "2", string snapshot = "0") => new()
    {
        ["op"] = "BKVM", ["node"] = "pve", ["vmid"] = vmid, ["path"] = dest, ["type"] = type, ["max_copies"] = maxCopies, ["makesnapshot"] = snapshot,
    };

    /// <summary>
    /// A null status matches any line of the command; with a status given, a line lacking that
    /// field never matches.
    /// </summary>
    static IEnumerable<JsonObject> Of(List<JsonObject> lines, string command, string? status = null) =>
        lines.Where(l => (string?)l["command"] == command && (status == null || (string?)l["status"] == status));

    [Fact]
    public void FullBackupCopiesTheConfigAndDisksWithASnapshot()
    {
        string dest = Paths.TempDir();
        // The qm log only grows, so its length now marks where this test's guest commands begin.
        long qmMark = new FileInfo(Host.QmLog).Length;
        using Agent agent = host.LoggedIn(out string log);

        // Exchange keeps every line up to and including the response, so progress and download
        // lines can be counted.
        List<JsonObject> lines = agent.Exchange(Bkvm(dest, snapshot: "1"));

        Assert.Equal("1", (string?)lines[^1]["result"]);
        Assert.NotEmpty(Of(lines, "INFOSTATUS"));
        Assert.NotEmpty(Of(lines, "PROGOP", "23"));
        // One DOWNOK per disk of VM 100, scsi0 and scsi1.
        Assert.Equal(2, Of(lines, "DOWNOK").Count());
        // The first run for a VM fills slot 001 under dest/100.
        string slot = Path.Combine(dest, "100", "001");
        Assert.True(File.Exists(Path.Combine(slot, "VirtualMachineConfig.ibc")));
        Assert.True(File.Exists(Path.Combine(slot, "VirtualMachineDisks.ibc")));
        Assert.Equal(File.ReadAllBytes(Disk0), File.ReadAllBytes(Path.Combine(slot, "scsi0")));
        Assert.Equal(File.ReadAllBytes(Disk1), File.ReadAllBytes(Path.Combine(slot, "scsi1")));
        var info = Paths.Ini(Path.Combine(dest, "100", "backupinfo.ibi"));
        // CONFIG holds the type and copy count asked for and the slot written last; the slot's own
        // section counts the disks copied.
        Assert.Equal(("F", "2", "001"), (info["CONFIG"]["Type"], info["CONFIG"]["MaxCopies"], info["CONFIG"]["Last"]));
        Assert.Equal("2", info["001"]["DiscCopied"]);
        // The snapshot task and its removal both ended OK, and the host keeps no snapshot.
        Assert.Single(Of(lines, "PROGOP", "13").Where(l => (string?)l["progress"] == "100"));
        Assert.Single(Of(lines, "PROGOP", "16").Where(l => (string?)l["progress"] == "100"));
        Assert.Empty(Host.State()["vms"]!["100"]!["snapshots"]!.AsArray());
        using (FileStream qm = File.OpenRead(Host.QmLog))
        {
            // Skips the lines earlier tests left, so only this run's guest commands are compared.
            qm.Seek(qmMark, SeekOrigin.Begin);
            // The snapshot is bracketed by exactly one freeze and one thaw of the guest's file
            // systems, in that order.
            Assert.Equal(new[] { "guest cmd 100 fsfreeze-freeze", "guest cmd 100 fsfreeze-thaw" }, new StreamReader(qm).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }
        var ini = Paths.Ini(log);
        Assert.Equal("2", ini["DownloadedFiles"]["Total"]);
        // The entry is path, then 25165824 bytes (the disk's 24M), then 100, joined by bars.
        Assert.Equal(Path.Combine(slot, "scsi1") + "|25165824|100", ini["DownloadedFiles"]["File2"]);
        // A statistics entry is written only for a download of a second or more, under its number.
        foreach (var stat in ini.GetValueOrDefault("Statistics", new()).Where(k => k.Key.StartsWith("File")))
            Assert.StartsWith(stat.Value + "|", ini["DownloadedFiles"][stat.Key]);
    }

    [Fact]
    public void RotatesThroughMaxCopiesKeepingTheOldCopyAsideDuringTheRun()
    {
        string dest = Paths.TempDir();
        string vmDir = Path.Combine(dest, "100");
        using Agent agent = host.LoggedIn(out _);
        // With two copies allowed, the first two runs fill 001 and then 002.
        Assert.Equal("1", (string?)agent.Reply(Bkvm(dest))["result"]);
        Assert.Equal("1", (string?)agent.Reply(Bkvm(dest))["result"]);
        Assert.True(Directory.Exists(Path.Combine(vmDir, "002")));
        // A marker in 001 shows whether the third run reuses the old folder or starts it over.
        File.WriteAllText(Path.Combine(vmDir, "001", "old"), "");

        // Sent without Exchange so the lines can be read one at a time while the run is still
        // going.
        agent.Send(Bkvm(dest));
        string? line;
        // By the time a status 14 line arrives, the oldest slot 001 must already sit aside as
        // 001_dc0, marker included.
        while ((line = agent.Next()) != null && !line.Contains("\"status\":\"14\"")) { }
        Assert.True(File.Exists(Path.Combine(vmDir, "001_dc0", "old")));
        // Reads on to the response; if nothing comes within Next's timeout, line ends null and the
        // Contains check fails.
        while ((line = agent.Next()) != null && !line.Contains("\"command\":\"response\"")) { }

        Assert.Contains("\"result\":\"1\"", line);
        // After success the aside copy is gone, 001 holds only the new backup, and Last wraps back
        // to 001.
        Assert.False(Directory.Exists(Path.Combine(vmDir, "001_dc0")));
        Assert.False(File.Exists(Path.Combine(vmDir, "001", "old")));
        Assert.True(File.Exists(Path.Combine(vmDir, "001", "scsi1")));
        Assert.Equal("001", Paths.Ini(Path.Combine(vmDir, "backupinfo.ibi"))["CONFIG"]["Last"]);
    }

    /// <summary>
    /// Runs once for each backup type.
    /// </summary>
    [Theory]
    [InlineData("I")]
    [InlineData("D")]
    public void AFirstRunIsFullAndTheNextOfTheTypeFillsTheNextSlot(string type)
    {
        string dest = Paths.TempDir();
        using Agent agent = host.LoggedIn(out string log);
        Assert.Equal("1", (string?)agent.Reply(Bkvm(dest, type: type, maxCopies: "3"))["result"]);
        Assert.Equal("FULL", Paths.Ini(log)["Status"]["BackupType"]);
        string slot = Path.Combine(dest, "100", "002");
        // A pre-made 002 with a marker checks that an existing slot is replaced, not merged into.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(slot).FullName, "old"), "");
        JsonObject request = Bkvm(dest, type: type, maxCopies: "3");
        // Naming only scsi1 means scsi0 must not show up in the new slot.
        request["disks"] = new JsonArray(new JsonObject { ["info"] = Disk1Config });

        JsonObject reply = agent.Reply(request);

        Assert.Equal("1", (string?)reply["result"]);
        // The second run is logged under the type asked for.
        Assert.Equal(type, Paths.Ini(log)["Status"]["BackupType"]);
        Assert.Equal(File.ReadAllBytes(Disk1), File.ReadAllBytes(Path.Combine(slot, "scsi1")));
        Assert.True(File.Exists(Path.Combine(slot, "VirtualMachineDisks.ibc")));
        // The slot that was there went aside as 002_dc0 and is gone after the run; the filter held.
        Assert.False(File.Exists(Path.Combine(slot, "scsi0")) || File.Exists(Path.Combine(slot, "old")) || Directory.Exists(slot + "_dc0"));
        Assert.Equal("002", Paths.Ini(Path.Combine(dest, "100", "backupinfo.ibi"))["CONFIG"]["Last"]);
    }

    [Fact]
    public void StoppedVmOnLvmComesOverDdWithoutSnapshotOrCdrom()
    {
        string dest = Paths.TempDir();
        long qmMark = new FileInfo(Host.QmLog).Length;
        using Agent agent = host.LoggedIn(out _);

        // VM 101 is stopped and its disk is an LVM volume; a snapshot is asked for all the same.
        List<JsonObject> lines = agent.Exchange(Bkvm(dest, vmid: "101", maxCopies: "1", snapshot: "1"));

        Assert.Equal("1", (string?)lines[^1]["result"]);
        string slot = Path.Combine(dest, "101", "001");
        // The volume read through dd must match the source byte for byte.
        Assert.Equal(File.ReadAllBytes("/dev/pve/vm-101-disk-0"), File.ReadAllBytes(Path.Combine(slot, "scsi0")));
        // The cdrom drive on ide2 is not copied.
        Assert.False(File.Exists(Path.Combine(slot, "ide2")));
        Assert.Single(Of(lines, "DOWNOK"));
        Assert.Empty(Of(lines, "INFOSTATUS", "13"));
        // The qm log did not grow, so no guest command was sent for this VM.
        Assert.Equal(qmMark, new FileInfo(Host.QmLog).Length);
    }

    [Fact]
    public void AVolumeThatDdCannotReadFailsTheBackup()
    {
        const string volume = "/dev/pve/vm-101-disk-0";
        string dest = Paths.TempDir();
        using Agent agent = host.LoggedIn(out _);
        UnixFileMode mode = File.GetUnixFileMode(volume);
        // Mode None takes every permission off the volume; finally puts the saved mode back so
        // later tests can read VM 101's disk.
        File.SetUnixFileMode(volume, UnixFileMode.None);
        try
        {
            // The failed read answers errorcode 13.
            Assert.Equal("13", (string?)agent.Reply(Bkvm(dest, vmid: "101", maxCopies: "1"))["errorcode"]);
        }
        finally
        {
            File.SetUnixFileMode(volume, mode);
        }
        // The failed run leaves no slot 001 behind.
        Assert.False(Directory.Exists(Path.Combine(dest, "101", "001")));
    }

    [Fact]
    public void RecordsTheUsedBytesOfADiskPastTwoGigabytes()
    {
        // 3L << 30 is 3221225472 bytes (3 GiB), above int.MaxValue 2147483647, so the recorded
        // size only fits a 64-bit value.
        const long size = 3L << 30;
        string dir = Directory.CreateDirectory("/var/lib/vz/images/190").FullName;
        // SetLength gives the file its full length without writing any bytes.
        using (FileStream big = File.Create(Path.Combine(dir, "vm-190-disk-0.raw"))) big.SetLength(size);
        File.WriteAllBytes(Path.Combine(dir, "vm-190-disk-1.raw"), new byte[4096]);
        const string small = "local:190/vm-190-disk-1.raw,size=4K";
        host.Api(HttpMethod.Post, "nodes/pve/qemu", new JsonObject { ["vmid"] = 190, ["name"] = "big01", ["scsi0"] = "local:190/vm-190-disk-0.raw,size=3G", ["scsi1"] = small });
        string dest = Paths.TempDir();
        using Agent agent = host.LoggedIn(out _);
        JsonObject request = Bkvm(dest, vmid: "190", maxCopies: "1");
        // Only the small disk is copied, yet the disk list must still describe the big one.
        request["disks"] = new JsonArray(new JsonObject { ["info"] = small });

        Assert.Equal("1", (string?)agent.Reply(request)["result"]);

        JsonNode disks = JsonNode.Parse(File.ReadAllText(Path.Combine(dest, "190", "001", "VirtualMachineDisks.ibc")))!["Disks"]!;
        // Disks[0] is the 3 GiB disk, and Used must read 3221225472.
        Assert.Equal(size.ToString(), (string?)disks[0]!["Used"]);
    }

    [Fact]
    public void CopiesOnlyTheDisksNamed()
    {
        string dest = Paths.TempDir();
        using Agent agent = host.LoggedIn(out _);
        JsonObject request = Bkvm(dest);
        request["disks"] = new JsonArray(new JsonObject { ["info"] = Disk1Config });

        Assert.Equal("1", (string?)agent.Reply(request)["result"]);

        // Only scsi1 is written to the slot.
        Assert.Equal(new[] { "scsi1" }, Directory.GetFiles(Path.Combine(dest, "100", "001"), "scsi*").Select(Path.GetFileName));
    }

    [Fact]
    public void RefusesNoPathAMissingDestinationAndAnotherSetupForTheSameVm()
    {
        string dest = Paths.TempDir();
        using Agent agent = host.LoggedIn(out _);
        JsonObject noPath = Bkvm(dest);
        // Without a path the request is answered with errorcode 5.
        noPath.Remove("path");

        Assert.Equal("5", (string?)agent.Reply(noPath)["errorcode"]);
        // A destination folder that does not exist gives errorcode 8.
        Assert.Equal("8", (string?)agent.Reply(Bkvm(Path.Combine(dest, "missing")))["errorcode"]);
        // This run fixes VM 100's setup in dest as type F with two copies.
        Assert.Equal("1", (string?)agent.Reply(Bkvm(dest, maxCopies: "2"))["result"]);
        // A different type, or a different copy count, for the same VM folder gives errorcode 9.
        Assert.Equal("9", (string?)agent.Reply(Bkvm(dest, type: "I", maxCopies: "2"))["errorcode"]);
        Assert.Equal("9", (string?)agent.Reply(Bkvm(dest, maxCopies: "3"))["errorcode"]);
        // A VM whose configuration the host does not give gets an answer, and its slot goes.
        Assert.Equal("10", (string?)agent.Reply(Bkvm(dest, vmid: "999"))["errorcode"]);
        Assert.False(Directory.Exists(Path.Combine(dest, "999", "001")));
    }

    [Fact]
    public void ASnapshotThatFailsPutsTheSlotBack()
    {
        string dest = Paths.TempDir();
        string slot = Path.Combine(dest, "100", "001");
        using Agent agent = host.LoggedIn(out _);
        // One copy allowed, so the next run must reuse slot 001.
        Assert.Equal("1", (string?)agent.Reply(Bkvm(dest, maxCopies: "1"))["result"]);
        File.WriteAllText(Path.Combine(slot, "old"), "");
        // The host already holds a snapshot under each name the program may pick in the next 30 s.
        string[] taken = Enumerable.Range(-1, 32).Select(s => "ib-snapshot-" + DateTime.Now.AddSeconds(s).ToString("yyyy_MM_dd_HH_mm_ss")).ToArray();
        // Offsets run from -1 to 30 seconds, 32 names at one-second precision; each becomes a
        // snapshot of VM 100 before the run, so the name the program picks already exists.
        foreach (string name in taken) host.Api(HttpMethod.Post, "nodes/pve/qemu/100/snapshot", new JsonObject { ["snapname"] = name });
        try
        {
            Assert.Equal("11", (string?)agent.Reply(Bkvm(dest, maxCopies: "1", snapshot: "1"))["errorcode"]);
        }
        finally
        {
            // finally removes them, so later tests find VM 100 with no snapshots.
            foreach (string name in taken) host.Api(HttpMethod.Delete, "nodes/pve/qemu/100/snapshot/" + name);
        }
        // After errorcode 11 the old slot is back with its marker, and no aside copy is left.
        Assert.True(File.Exists(Path.Combine(slot, "old")));
        Assert.False(Directory.Exists(slot + "_dc0"));
    }

    [Fact]
    public void AbortDuringADownloadAnswersAbortedAndPutsTheSlotBack()
    {
        string dest = Paths.TempDir();
        string slot = Path.Combine(dest, "100", "001");
        using Agent agent = host.LoggedIn(out _);
        JsonObject request = Bkvm(dest, maxCopies: "1");
        // Naming only scsi1 for both runs.
        request["disks"] = new JsonArray(new JsonObject { ["info"] = Disk1Config });
        Assert.Equal("1", (string?)agent.Reply(request)["result"]);
        File.WriteAllText(Path.Combine(slot, "old"), "");

        // Sent raw so the Abort can be sent while the run is under way.
        agent.Send(request);
        string? line;
        // Waits for status 14, the point at which the rotation test finds the old slot set aside.
        while ((line = agent.Next()) != null && !line.Contains("\"status\":\"14\"")) { }
        // Reply returns the first response after the Abort, which is the BKVM request's own answer
        // marked aborted.
        JsonObject reply = agent.Reply(new JsonObject { ["op"] = "Abort" });

        Assert.Equal(("BKVM", "1"), ((string?)reply["op"], (string?)reply["aborted"]));
        Assert.True(File.Exists(Path.Combine(slot, "old")));
        Assert.False(Directory.Exists(slot + "_dc0"));
        // A following GLSNode gets its own reply, so the program still serves requests after the
        // abort.
        Assert.Equal("GLSNode", (string?)agent.Reply(new JsonObject { ["op"] = "GLSNode" })["op"]);
    }
}
