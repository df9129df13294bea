// Stand-in for the PipeServer component of nsoftware IPWorks IPC, which no package registry serves.
// It holds only the members that RalraVel calls, on System.IO.Pipes (on Linux the pipe is the Unix
// socket /tmp/CoreFxPipe_<PipeName>). Each line a client writes is one OnDataIn; events are raised
// by DoEvents, on the thread that calls it. RuntimeLicense is kept as handed in and never checked.
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;

namespace nsoftware.IPWorksIPC;

public class PipeServerConnectedEventArgs : EventArgs
{
    public PipeServerConnectedEventArgs(string connectionId) { ConnectionId = connectionId; }
    public string ConnectionId { get; }
}

public class PipeServerDataInEventArgs : EventArgs
{
    public PipeServerDataInEventArgs(string connectionId, string text) { ConnectionId = connectionId; Text = text; }
    public string ConnectionId { get; }
    public string Text { get; }
}

public class PipeServerDisconnectedEventArgs : EventArgs
{
    public PipeServerDisconnectedEventArgs(string connectionId) { ConnectionId = connectionId; }
    public string ConnectionId { get; }
}

public delegate void OnConnectedHandler(object sender, PipeServerConnectedEventArgs e);
public delegate void OnDataInHandler(object sender, PipeServerDataInEventArgs e);
public delegate void OnDisconnectedHandler(object sender, PipeServerDisconnectedEventArgs e);

public class PipeServer
{
    private readonly ConcurrentQueue<Action> _events = new();
    private readonly ConcurrentDictionary<string, NamedPipeServerStream> _connections = new();
    private int _lastId;

    public string PipeName { get; set; } = "";
    public string RuntimeLicense { get; set; } = "";

    public event OnConnectedHandler? OnConnected;
    public event OnDataInHandler? OnDataIn;
    public event OnDisconnectedHandler? OnDisconnected;

    /// <summary>The ids of the connected clients.</summary>
    public ICollection<string> Connections => _connections.Keys;

    public void StartListening()
    {
        NamedPipeServerStream first = NewStream();
        Task.Run(() => AcceptLoop(first));
    }

    private NamedPipeServerStream NewStream() =>
        new(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task AcceptLoop(NamedPipeServerStream server)
    {
        while (true)
        {
            await server.WaitForConnectionAsync();
            string id = Interlocked.Increment(ref _lastId).ToString();
            _connections[id] = server;
            _events.Enqueue(() => OnConnected?.Invoke(this, new PipeServerConnectedEventArgs(id)));
            NamedPipeServerStream connected = server;
            _ = Task.Run(() => ReadLoop(id, connected));
            server = NewStream();
        }
    }

    private async Task ReadLoop(string id, NamedPipeServerStream stream)
    {
        try
        {
            using StreamReader reader = new(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                string text = line;
                _events.Enqueue(() => OnDataIn?.Invoke(this, new PipeServerDataInEventArgs(id, text)));
            }
        }
        catch (IOException)
        {
        }
        _connections.TryRemove(id, out _);
        _events.Enqueue(() => OnDisconnected?.Invoke(this, new PipeServerDisconnectedEventArgs(id)));
    }

    /// <summary>Raises the events that arrived since the last call, in order, on the calling thread.</summary>
    public void DoEvents()
    {
        while (_events.TryDequeue(out Action? raise))
        {
            raise();
        }
    }

    /// <summary>Writes the text and a line end to the connection; a client that is gone gets nothing.</summary>
    public void SendLine(string connectionId, string text)
    {
        if (connectionId == null || !_connections.TryGetValue(connectionId, out NamedPipeServerStream? stream))
        {
            return;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(text + "\n");
        lock (stream)
        {
            try
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
            catch (IOException)
            {
            }
        }
    }
}
