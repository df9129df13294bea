// Stand-in for the JSON component of nsoftware IPWorks, which no package registry serves. It holds
// only the members that RalraVel calls, with the meaning its callers give them, on System.Text.Json.
// RuntimeLicense is kept as handed in and never checked.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace nsoftware.IPWorks;

public enum JSONXElementTypes { jxeObject, xetArray, jxeString, jxeNumber, jxeBoolean, jxeNull }

public enum TXElementTypes { etObject, etArray, etString, etNumber, etBoolean, etNull }

/// <summary>Value types of PutProperty and InsertProperty; any other number writes a string.</summary>
public enum TXJSONTypes { sjtString = 2, sjtNumber = 3, sjtBoolean = 4 }

public enum JSONQuoteTypes { jqtNone, jqtDefault }

/// <summary>One child of the current element: its property name ("" in an array), text and type.</summary>
public class JSONElement
{
    public string Name { get; init; } = "";
    public string XText { get; init; } = "";
    public TXElementTypes ElementType { get; init; }
}

public class JSON
{
    private JsonNode? _root;
    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private List<object> _path = new();   // property names and array indexes from the root to the current element
    private int _rootInserts;
    private bool _prettyPrint;
    private MemoryStream? _written;
    private Utf8JsonWriter? _writer;

    public string RuntimeLicense { get; set; } = "";
    public bool BuildDOM { get; set; }
    public bool Overwrite { get; set; }
    public string? InputData { get; set; }
    public string InputFile { get; set; } = "";
    public string OutputFile { get; set; } = "";
    public string OutputData { get; set; } = "";

    /// <summary>Takes "name=value"; PrettyPrint indents the output, other settings are accepted as they are.</summary>
    public string Config(string setting)
    {
        string[] parts = setting.Split('=', 2);
        if (parts.Length == 2 && parts[0].Trim().Equals("PrettyPrint", StringComparison.OrdinalIgnoreCase))
        {
            _prettyPrint = parts[1].Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        return "";
    }

    /// <summary>Builds the tree from InputData, else from InputFile; malformed text throws. Without input it does nothing.</summary>
    public void Parse()
    {
        string? text = InputData ?? (InputFile != "" ? File.ReadAllText(InputFile) : null);
        if (text == null)
        {
            return;
        }
        _root = JsonNode.Parse(text);
        _path = new List<object>();
        _rootInserts = 0;
    }

    // ---- navigation: "$" is the root, then ".name", "[i]" (from 0) and ".." (the parent) ----

    private List<object>? Resolve(string xpath)
    {
        List<object> path = new(_path);
        string p = xpath.Trim();
        int i = 0;
        if (p.StartsWith('$'))
        {
            path.Clear();
            i = 1;
        }
        while (i < p.Length)
        {
            if (p.AsSpan(i).StartsWith(".."))
            {
                if (path.Count == 0) return null;
                path.RemoveAt(path.Count - 1);
                i += 2;
            }
            else if (p[i] == '.')
            {
                int end = p.IndexOfAny(new[] { '.', '[' }, i + 1);
                if (end < 0) end = p.Length;
                path.Add(p.Substring(i + 1, end - i - 1));
                i = end;
            }
            else if (p[i] == '[')
            {
                int end = p.IndexOf(']', i);
                if (end < 0 || !int.TryParse(p.AsSpan(i + 1, end - i - 1), out int index)) return null;
                path.Add(index);
                i = end + 1;
            }
            else
            {
                return null;
            }
        }
        return Exists(path) ? path : null;
    }

    private bool Exists(List<object> path)
    {
        if (_root == null) return false;
        JsonNode? node = _root;
        foreach (object step in path)
        {
            if (step is string name && node is JsonObject obj && obj.TryGetPropertyValue(name, out JsonNode? child))
            {
                node = child;
            }
            else if (step is int index && node is JsonArray arr && index >= 0 && index < arr.Count)
            {
                node = arr[index];
            }
            else
            {
                return false;
            }
        }
        return true;
    }

    private JsonNode? Node(List<object> path)
    {
        JsonNode? node = _root;
        foreach (object step in path)
        {
            node = step is string name ? node![name] : node![(int)step];
        }
        return node;
    }

    public bool HasXPath(string xpath) => Resolve(xpath) != null;

    public bool TryXPath(string xpath)
    {
        List<object>? path = Resolve(xpath);
        if (path != null)
        {
            _path = path;
        }
        return path != null;
    }

    /// <summary>Moves to the path; a path that is not there throws.</summary>
    public string XPath
    {
        set
        {
            if (!TryXPath(value))
            {
                throw new InvalidOperationException("XPath not found: " + value);
            }
        }
    }

    private static TXElementTypes TypeOf(JsonNode? node) => node?.GetValueKind() switch
    {
        JsonValueKind.Object => TXElementTypes.etObject,
        JsonValueKind.Array => TXElementTypes.etArray,
        JsonValueKind.String => TXElementTypes.etString,
        JsonValueKind.Number => TXElementTypes.etNumber,
        JsonValueKind.True or JsonValueKind.False => TXElementTypes.etBoolean,
        _ => TXElementTypes.etNull,
    };

    private static string TextOf(JsonNode? node) => node == null ? "null"
        : node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>()
        : node.ToJsonString(Compact);

    public JSONXElementTypes XElementType => (JSONXElementTypes)TypeOf(Node(_path));

    public string XText => TextOf(Node(_path));

    public List<JSONElement> XChildren
    {
        get
        {
            JsonNode? node = Node(_path);
            if (node is JsonObject obj)
            {
                return obj.Select(p => new JSONElement { Name = p.Key, XText = TextOf(p.Value), ElementType = TypeOf(p.Value) }).ToList();
            }
            if (node is JsonArray arr)
            {
                return arr.Select(v => new JSONElement { XText = TextOf(v), ElementType = TypeOf(v) }).ToList();
            }
            return new List<JSONElement>();
        }
    }

    private static JsonNode? ValueNode(string value, int valueType) =>
        valueType == (int)TXJSONTypes.sjtNumber || valueType == (int)TXJSONTypes.sjtBoolean ? JsonNode.Parse(value) : JsonValue.Create(value);

    /// <summary>
    /// Puts a property beside the current element: before it in its parent object, or at the head of
    /// the root object (after earlier insertions) when the root is current. Position is accepted.
    /// </summary>
    public void InsertProperty(string name, string value, int valueType, int position)
    {
        JsonObject target;
        int index;
        if (_path.Count == 0)
        {
            target = _root as JsonObject ?? throw new InvalidOperationException("The root is not an object");
            index = _rootInserts++;
        }
        else
        {
            target = Node(_path.GetRange(0, _path.Count - 1)) as JsonObject ?? throw new InvalidOperationException("The parent is not an object");
            index = target.IndexOf((string)_path[^1]);
        }
        target.Insert(index, name, ValueNode(value, valueType));
    }

    /// <summary>Writes the parsed tree, with its changes, to OutputData.</summary>
    public void Save()
    {
        OutputData = _root?.ToJsonString(_prettyPrint ? Indented : Compact) ?? "";
    }

    // ---- writing: the text goes to OutputData, and to OutputFile when one is set, on Flush ----

    private Utf8JsonWriter Writer
    {
        get
        {
            if (_writer == null)
            {
                _written = new MemoryStream();
                _writer = new Utf8JsonWriter(_written, new JsonWriterOptions { Indented = _prettyPrint, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, SkipValidation = true });
            }
            return _writer;
        }
    }

    public void StartObject() => Writer.WriteStartObject();
    public void EndObject() => Writer.WriteEndObject();
    public void StartArray() => Writer.WriteStartArray();
    public void EndArray() => Writer.WriteEndArray();
    public void PutName(string name) => Writer.WritePropertyName(name);

    /// <summary>sjtNumber and sjtBoolean write the value as it is; every other type writes a JSON string.</summary>
    public void PutProperty(string name, string value, int valueType)
    {
        Writer.WritePropertyName(name);
        if (valueType == (int)TXJSONTypes.sjtNumber || valueType == (int)TXJSONTypes.sjtBoolean)
        {
            Writer.WriteRawValue(value, skipInputValidation: true);
        }
        else
        {
            Writer.WriteStringValue(value);
        }
    }

    public void Flush()
    {
        if (_writer == null || _written == null)
        {
            return;
        }
        _writer.Flush();
        byte[] text = _written.ToArray();
        OutputData = Encoding.UTF8.GetString(text);
        if (OutputFile != "")
        {
            using FileStream file = new(OutputFile, Overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write);
            file.Write(text);
        }
    }
}
