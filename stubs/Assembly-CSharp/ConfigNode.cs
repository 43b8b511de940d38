// Stand-in for the game's ConfigNode: the tree of named nodes and "key = value" pairs that .cfg files,
// part modules and save files are made of, with a parser for .cfg text and a writer back to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public class ConfigNode
{
    public class Value
    {
        public string name, value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string key) { var v = values.FirstOrDefault(x => x.name == key); return v == null ? null : v.value; }
    public string[] GetValues(string key) { return values.Where(x => x.name == key).Select(x => x.value).ToArray(); }
    public bool HasValue(string key) { return values.Any(x => x.name == key); }
    public void AddValue(string key, object value) { values.Add(new Value(key, Text(value))); }
    /// <summary>Sets the first value of that key; adds it only when asked to.</summary>
    public bool SetValue(string key, object value, bool createIfNotFound = false)
    {
        var v = values.FirstOrDefault(x => x.name == key);
        if (v != null) { v.value = Text(value); return true; }
        if (createIfNotFound) AddValue(key, value);
        return createIfNotFound;
    }
    public ConfigNode GetNode(string nodeName) { return nodes.FirstOrDefault(n => n.name == nodeName); }
    public ConfigNode[] GetNodes(string nodeName) { return nodes.Where(n => n.name == nodeName).ToArray(); }
    public ConfigNode[] GetNodes() { return nodes.ToArray(); }
    public ConfigNode AddNode(string nodeName) { var n = new ConfigNode(nodeName); nodes.Add(n); return n; }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }

    static string Text(object value)
    {
        return value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(value) ?? "";
    }

    /// <summary>A file's top level: a node named "root" holding the file's values and nodes (null when there is no file).</summary>
    public static ConfigNode Load(string path) { return File.Exists(path) ? Parse(File.ReadAllText(path)) : null; }

    /// <summary>Reads .cfg text: "key = value" lines, "NAME" followed by "{" on its own line or the same one,
    /// "}" anywhere, and "//" comments to the end of the line.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null;
        foreach (var raw in text.Split('\n'))
        {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = (comment < 0 ? raw : raw.Substring(0, comment)).Trim();
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                char c = i < line.Length ? line[i] : '\n';
                if (c != '{' && c != '}' && c != '\n') continue;
                string part = line.Substring(start, i - start).Trim();
                start = i + 1;
                if (part.Length > 0)
                {
                    int eq = part.IndexOf('=');
                    if (eq < 0) pending = part;
                    else { open.Peek().AddValue(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()); pending = null; }
                }
                if (c == '{') { var node = open.Peek().AddNode(pending ?? ""); open.Push(node); pending = null; }
                else if (c == '}' && open.Count > 1) { open.Pop(); pending = null; }
            }
        }
        return root;
    }

    /// <summary>Writes this node's values and nodes as a file's top level (the inverse of Load).</summary>
    public void Save(string path) { File.WriteAllText(path, Body(0)); }

    public override string ToString() { return Write(0); }

    string Write(int depth)
    {
        string pad = new string('\t', depth);
        return pad + name + "\n" + pad + "{\n" + Body(depth + 1) + pad + "}\n";
    }

    string Body(int depth)
    {
        var sb = new StringBuilder();
        string pad = new string('\t', depth);
        foreach (var v in values) sb.Append(pad).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (var n in nodes) sb.Append(n.Write(depth));
        return sb.ToString();
    }
}
