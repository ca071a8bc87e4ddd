// Stand-in for BepInEx, the plugin loader: plugin metadata, the plugin base class with its config
// file and logger, and the folder the config files live in.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
        Version = new Version(version);
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2
    }

    // The host loads the plugins in their order of dependence itself, so nothing reads this.
    public BepInDependency(string dependencyGuid, DependencyFlags flags)
    {
    }
}

public static class Paths
{
    /// <summary>
    /// Where the config files are read and written; the host may point it elsewhere before it loads
    /// any plugin.
    /// </summary>
    public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
    }

    public ConfigFile Config { get; }

    protected ManualLogSource Logger { get; }
}
