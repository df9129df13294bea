using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json.Nodes;

namespace ProxMox.Tests;

/// <summary>The program, started as the platform starts it, and a client on its pipe IBPM&lt;pid&gt;.</summary>
public sealed class Agent : IDisposable
{
    readonly Process _process;
    readonly NamedPipeClientStream _pipe;
    readonly StreamWriter _writer;
    readonly BlockingCollection<string> _lines = new();

    public Agent(string workingDirectory = "")
    {
        _process = Process.Start(new ProcessStartInfo("dotnet", Paths.Build("src", "ProxMox.dll"))
        {
            RedirectStandardOutput = true,
            WorkingDirectory = workingDirectory,
        })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _pipe = new NamedPipeClientStream(".", "IBPM" + _process.Id, PipeDirection.InOut);
        _pipe.Connect(20000);
        _writer = new StreamWriter(_pipe) { AutoFlush = true, NewLine = "\n" };
        StreamReader reader = new(_pipe);
        Task.Run(() =>
        {
            string? line;
            try
            {
                while ((line = reader.ReadLine()) != null) _lines.Add(line);
            }
            catch (IOException) { }
            _lines.CompleteAdding();
        });
    }

    public void Send(string line) => _writer.WriteLine(line);

    public void Send(JsonObject message) => Send(message.ToJsonString());

    /// <summary>The next line from the program, or null when none comes in time.</summary>
    public string? Next(int timeoutMs = 15000) => _lines.TryTake(out string? line, timeoutMs) ? line : null;

    /// <summary>Sends the message and gathers the lines up to its reply; the reply comes last.</summary>
    public List<JsonObject> Exchange(JsonObject message, int timeoutMs = 60000)
    {
        Send(message);
        List<JsonObject> lines = new();
        while (true)
        {
            string line = Next(timeoutMs) ?? throw new TimeoutException("no reply to " + message.ToJsonString());
            JsonObject got = JsonNode.Parse(line)!.AsObject();
            lines.Add(got);
            if ((string?)got["command"] == "response") return lines;
        }
    }

    public JsonObject Reply(JsonObject message) => Exchange(message)[^1];

    public void Disconnect() => _pipe.Dispose();

    public bool Exited(int timeoutMs = 10000) => _process.WaitForExit(timeoutMs);

    public void Dispose()
    {
        _pipe.Dispose();
        if (!_process.WaitForExit(5000)) _process.Kill();
        File.Delete("/tmp/CoreFxPipe_IBPM" + _process.Id);
    }
}

static class Paths
{
    public static readonly string Root = FindRoot();

    static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "ProxMox.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>A file in a project's build folder, in the configuration these tests were built in.</summary>
    public static string Build(string project, string file)
    {
        string tfm = new DirectoryInfo(AppContext.BaseDirectory).Name;
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        return Path.Combine(Root, project, "bin", configuration, tfm, file);
    }

    static readonly Lazy<string> RunDir = new(() =>
    {
        // Folders of earlier runs go when a run starts; this run's stay until the next.
        foreach (string old in Directory.GetDirectories(Path.GetTempPath(), "proxmox-tests-*")) Directory.Delete(old, true);
        return Directory.CreateTempSubdirectory("proxmox-tests-").FullName;
    });

    public static string TempDir() => Directory.CreateDirectory(Path.Combine(RunDir.Value, Path.GetRandomFileName())).FullName;

    /// <summary>An ini file of the program's, in sections of keys.</summary>
    public static Dictionary<string, Dictionary<string, string>> Ini(string path)
    {
        Dictionary<string, Dictionary<string, string>> ini = new();
        Dictionary<string, string>? section = null;
        foreach (string line in File.ReadAllLines(path))
        {
            if (line.StartsWith('[')) ini[line.Trim('[', ']')] = section = new();
            else if (section != null && line.Contains('=')) section[line[..line.IndexOf('=')]] = line[(line.IndexOf('=') + 1)..];
        }
        return ini;
    }
}
