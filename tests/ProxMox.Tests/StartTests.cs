/*
 * Tests how the agent behaves outside any login. It covers refusals before login, the UTF-16 INI
 * log it writes, skipping input that is not JSON, and ending on a terminate flag or on disconnect.
 * Each test starts its own Agent without the host fixture, points "filelog" into a fresh temp
 * folder, and reads the log back through Paths.Ini.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace ProxMox.Tests;

public class StartTests
{
    [Fact]
    public void RefusesAnOperationBeforeLoginAndLogsIt()
    {
        string log = Path.Combine(Paths.TempDir(), "op.log");
        using Agent agent = new();

        agent.Send(new JsonObject { ["op"] = "GLSNode", ["filelog"] = log });

        // The whole reply text is compared, so both field order and spacing matter.
        Assert.Equal("""{"command":"response","op":"GLSNode","result":"0","errorcode":"2"}""", agent.Next());
        byte[] bytes = File.ReadAllBytes(log);
        // FF FE is the UTF-16 little-endian byte order mark.
        Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes[..2]);
        var ini = Paths.Ini(log);
        Assert.Equal("Failure", ini["Status"]["Result"]);
        Assert.Equal("GLSNode", ini["Status"]["Operation"]);
        Assert.Equal("1.0.0", ini["Status"]["AppVersion"]);
        // Error entries are numbered from 1 and hold code|message.
        Assert.Equal("2|Not logined to host", ini["Errors"]["1"]);
    }

    [Fact]
    public void AnswersRefusalsAndSkipsLinesThatAreNotJson()
    {
        string log = Path.Combine(Paths.TempDir(), "op.log");
        using Agent agent = new();

        // Without "op" the code is 1, and a DoLogin without connection fields gives 6.
        Assert.Equal("1", (string?)agent.Reply(new JsonObject { ["filelog"] = log })["errorcode"]);
        Assert.Equal("6", (string?)agent.Reply(new JsonObject { ["op"] = "DoLogin" })["errorcode"]);
        // Nothing answers on port 1 of the loopback address in this test, so the login attempt is
        // refused with code 3.
        JsonObject refused = agent.Reply(new JsonObject { ["op"] = "DoLogin", ["host"] = "127.0.0.1", ["port"] = "1", ["username"] = "u", ["password"] = "p" });
        Assert.Equal("3", (string?)refused["errorcode"]);

        agent.Send("this is not json");
        // No reply comes for a line that is not JSON, and the next request is still answered, so
        // the agent kept running.
        Assert.Null(agent.Next(1500));
        Assert.Equal("GLSNode", (string?)agent.Reply(new JsonObject { ["op"] = "GLSNode" })["op"]);
    }

    [Fact]
    public void EndsAfterAnsweringALineWithTerminateLoggingToAPlainFileName()
    {
        string dir = Paths.TempDir();
        using Agent agent = new(dir);

        agent.Send(new JsonObject { ["op"] = "GLSNode", ["terminate"] = "1", ["filelog"] = "op.log" });

        Assert.Contains("\"errorcode\":\"2\"", agent.Next());
        Assert.True(agent.Exited());
        Assert.Equal("Failure", Paths.Ini(Path.Combine(dir, "op.log"))["Status"]["Result"]);
    }

    [Fact]
    public void EndsWhenTheClientDisconnectsAndClosesTheLog()
    {
        string log = Path.Combine(Paths.TempDir(), "op.log");
        using Agent agent = new();
        agent.Send(new JsonObject { ["op"] = "GLSNode", ["filelog"] = log });
        Assert.NotNull(agent.Next());
        // While the agent runs, the log has no End time yet; it appears only after the disconnect.
        Assert.False(Paths.Ini(log)["Status"].ContainsKey("End"));

        agent.Disconnect();

        Assert.True(agent.Exited());
        var status = Paths.Ini(log)["Status"];
        Assert.Equal("F", status["Status"]);
        Assert.True(DateTime.TryParse(status["End"], out _));
    }
}
