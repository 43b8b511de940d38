// Stand-in for the game's GameDatabase (every top-level node of every .cfg under GameData, by node name)
// and KSPUtil.ApplicationRootPath (the game's folder, the one that holds GameData).
using System;
using System.Collections.Generic;
using System.Linq;

public class GameDatabase
{
    public static GameDatabase Instance { get; set; } = new GameDatabase();

    readonly List<ConfigNode> configs = new List<ConfigNode>();

    public ConfigNode[] GetConfigNodes(string typeName) { return configs.Where(n => n.name == typeName).ToArray(); }

    /// <summary>For the host: adds the top-level nodes of a parsed .cfg file.</summary>
    public void AddConfigs(ConfigNode file) { configs.AddRange(file.nodes); }
}

public static class KSPUtil
{
    public static string ApplicationRootPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
}
