using System.Text.Json.Nodes;
using Xunit;

namespace ProxMox.Tests;

[Collection("host")]
public class HostTests(Host host)
{
    [Fact]
    public void LogsInAndAnswersTheHostVersion()
    {
        using Agent agent = new();
        // The Agent is built directly rather than through LoggedIn, so the login exchange's own
        // lines can be checked.
        JsonObject login = host.Login();
        login["filelog"] = Path.Combine(Paths.TempDir(), "op.log");

        List<JsonObject> lines = agent.Exchange(login);

        // Login sends INFOSTATUS 0 and then 1 before its response.
        Assert.Equal(new[] { "0", "1" }, lines.Where(l => (string?)l["command"] == "INFOSTATUS").Select(l => (string?)l["status"]));
        Assert.Equal("1", (string?)lines[^1]["result"]);
        Assert.Equal("8.2.4", (string?)lines[^1]["data"]!["version"]);
        // GVerHost answers with the same version that login reported.
        JsonObject version = agent.Reply(new JsonObject { ["op"] = "GVerHost" });
        Assert.Equal(("GVerHost", "1", "8.2.4"), ((string?)version["op"], (string?)version["result"], (string?)version["data"]!["version"]));
    }

    [Fact]
    public void RefusesAWrongPassword()
    {
        using Agent agent = new();
        JsonObject login = host.Login("wrong");
        login["filelog"] = Path.Combine(Paths.TempDir(), "op.log");

        // A wrong password gives errorcode 3.
        Assert.Equal("3", (string?)agent.Reply(login)["errorcode"]);
        // After the failed login, GLSNode is answered with errorcode 2.
        Assert.Contains("\"errorcode\":\"2\"", agent.Reply(new JsonObject { ["op"] = "GLSNode" }).ToJsonString());
    }

    [Fact]
    public void EndsOnDoCloseAfterLogin()
    {
        using Agent agent = host.LoggedIn(out _);

        // Sent without waiting for a reply; Exited then waits up to 10 s for the process to end.
        agent.Send(new JsonObject { ["op"] = "DoClose" });

        Assert.True(agent.Exited());
    }

    [Fact]
    public void ListsTheNodes()
    {
        using Agent agent = host.LoggedIn(out _);

        JsonObject reply = agent.Reply(new JsonObject { ["op"] = "GLSNode" });

        Assert.Equal("1", (string?)reply["result"]);
        Assert.Equal("pve", (string?)reply["data"]![0]!["node"]);
    }

    [Fact]
    public void ListsEachVmWithItsConfigAndDisksThenEnd()
    {
        using Agent agent = host.LoggedIn(out _);
        // Sent raw because one request brings one response per VM.
        agent.Send(new JsonObject { ["op"] = "GLSVMDET", ["node"] = "pve" });

        // Collects responses until one whose data carries END.
        List<JsonObject> replies = new() { NextReply(agent) };
        while (replies[^1]["data"]!["END"] == null) replies.Add(NextReply(agent));
        JsonObject web = replies[0], db = replies[1];

        Assert.Equal("100", (string?)web["vm"]);
        Assert.Equal("web01", (string?)web["data"]!["name"]);
        Assert.Equal("running", (string?)web["data"]!["status"]);
        Assert.Equal("order=scsi0;net0", (string?)web["data"]!["config"]!["boot"]);
        // The second disk of VM 100.
        JsonNode disk = web["data"]!["disks"]![1]!;
        Assert.Equal("SCSI", (string?)disk["disktype"]);
        Assert.Equal("local:100/vm-100-disk-1.raw,size=24M", (string?)disk["info"]);
        Assert.Equal("raw", (string?)disk["format"]);
        Assert.Equal("/var/lib/vz/images/100/vm-100-disk-1.raw", (string?)disk["path"]);
        // The reported size is the disk file's length in bytes.
        Assert.Equal(new FileInfo("/var/lib/vz/images/100/vm-100-disk-1.raw").Length.ToString(), (string?)disk["size"]);
        Assert.Equal("101", (string?)db["vm"]);
        Assert.Equal("1", (string?)replies[^1]["data"]!["END"]);
        // One response per VM in the state, plus the END response.
        Assert.Equal(Host.State()["vms"]!.AsObject().Count + 1, replies.Count);
    }

    [Fact]
    public void SendsOnlyTheAskedVmThatIsNotFirst()
    {
        using Agent agent = host.LoggedIn(out _);

        JsonObject reply = agent.Reply(new JsonObject { ["op"] = "GVM", ["node"] = "pve", ["vm"] = "101" });

        Assert.Equal("101", (string?)reply["vm"]);
        // The ISO mounted on ide2 (media=cdrom) is no disk.
        JsonNode lvm = Assert.Single(reply["data"]!["disks"]!.AsArray())!;
        Assert.Equal(("SCSI", "/dev/pve/vm-101-disk-0"), ((string?)lvm["disktype"], (string?)lvm["path"]));
        // No further line within 1.5 s: only the asked VM is sent.
        Assert.Null(agent.Next(1500));
    }

    static JsonObject NextReply(Agent agent)
    {
        JsonObject line;
        // Skips progress lines up to the next response; if no line comes in time, Parse gets null
        // and throws.
        do line = JsonNode.Parse(agent.Next()!)!.AsObject(); while ((string?)line["command"] != "response");
        return line;
    }

    [Fact]
    public void ListsTheNodeStorages()
    {
        using Agent agent = host.LoggedIn(out _);

        JsonObject reply = agent.Reply(new JsonObject { ["op"] = "GLSNOST", ["node"] = "pve" });

        // Both storages of node pve, in this order.
        Assert.Equal(new[] { "local", "local-lvm" }, reply["data"]!.AsArray().Select(s => (string?)s!["storage"]));
    }

    [Fact]
    public void AnswersUnknownOperationsAndNothingToDeprecatedOnes()
    {
        using Agent agent = host.LoggedIn(out _);

        // An unknown op gives errorcode 4.
        Assert.Equal("4", (string?)agent.Reply(new JsonObject { ["op"] = "NOPE" })["errorcode"]);
        // The retired ops send no line at all within 1.5 s.
        foreach (string op in new[] { "GLSVM", "GVMConf", "GVMDiskInfo" }) agent.Send(new JsonObject { ["op"] = op });
        Assert.Null(agent.Next(1500));
    }
}
