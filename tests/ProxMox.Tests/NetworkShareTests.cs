/*
 * Checks that the Impersonation and Network credentials given at login are applied. A backup
 * succeeds, and its log records the user logon and the network authentication, with the logon
 * coming before the destination check. With network credentials, a restore from a folder that does
 * not exist is refused with error code 21. With an impersonation user that cannot log on, a backup
 * is refused with the same code.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace ProxMox.Tests;

[Collection("host")]
public class NetworkShareTests(Host host)
{
    /// <summary>
    /// The password is the same for every call, so the username is the only part that differs
    /// between the two login sections.
    /// </summary>
    static JsonObject Credentials(string username) => new() { ["username"] = username, ["password"] = "any" };

    [Fact]
    public void LogsOnAndConnectsTheShareBeforeABackup()
    {
        string dest = Paths.TempDir() + "/";
        JsonObject login = host.Login();
        login["Impersonation"] = Credentials(Host.SshUser);
        login["Network"] = Credentials("share-user");
        using Agent agent = host.LoggedIn(out string log, login);

        JsonObject reply = agent.Reply(BackupTests.Bkvm(dest, "101", maxCopies: "1"));

        Assert.Equal("1", (string?)reply["result"]);
        // The entries stay in file order, so their indices show which step the program logged
        // first.
        List<string> entries = Paths.Ini(log)["Log"].Values.ToList();
        Assert.Contains("Logon user " + Host.SshUser, entries);
        Assert.Contains("Network authentication done correctly", entries);
        // The destination is checked only once the logon may have opened it.
        Assert.True(entries.IndexOf("Logon user " + Host.SshUser) < entries.FindIndex(e => e.StartsWith("Check if destination path")));
    }

    [Fact]
    public void RefusesAShareThatIsNoFolderAndAUserThatCannotLogOn()
    {
        string dest = Paths.TempDir() + "/";
        JsonObject network = host.Login();
        network["Network"] = Credentials("share-user");
        // The "missing" folder is never created inside the fresh temp dir, so the share path is
        // not a folder.
        using (Agent agent = host.LoggedIn(out _, network))
            Assert.Equal("21", (string?)agent.Reply(RestoreTests.Revm(Path.Combine(dest, "missing")))["errorcode"]);

        JsonObject impersonation = host.Login();
        // Only impersonation is set here, so the code 21 below comes from the failed logon and not
        // from the share.
        impersonation["Impersonation"] = Credentials("no-such-user");
        using (Agent agent = host.LoggedIn(out _, impersonation))
        {
            JsonObject reply = agent.Reply(BackupTests.Bkvm(dest, "101", maxCopies: "1"));
            Assert.Equal("21", (string?)reply["errorcode"]);
        }
    }
}
