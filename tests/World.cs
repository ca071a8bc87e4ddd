using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Example;
using SelfSortingStorage.Cupboard;
using SelfSortingStoragePLUS.StandIns;
using UnityEngine;
using Xunit;
using Plus = SelfSortingStoragePLUS.SelfSortingStoragePLUS;

// Every test drives the one engine, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// A test's host: the plugins are loaded once per run into a config folder of their own, as the
/// example loads them; each test gets a new ship hosting on a free port, typed commands, frames on
/// the engine's clock and the console log.
/// </summary>
internal sealed class World : IDisposable
{
    internal const float Step = 1f / 60f;
    internal static readonly IReadOnlyList<BaseUnityPlugin> Plugins = Load();
    readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;

    internal World()
    {
        Console.SetOut(log);
        Ship = new Ship();
        Ship.Start(true, 0);
        Commands = new Commands(Ship, Plugins);
        Frames(0.1f);
    }

    internal Ship Ship { get; }
    internal Commands Commands { get; }
    internal SmartCupboard Cupboard => Ship.Cupboard;
    internal string Log => log.ToString();

    static IReadOnlyList<BaseUnityPlugin> Load()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "sssplus-tests-" + Guid.NewGuid().ToString("N"));
        return PluginLoader.Load();
    }

    internal SmartMemory.Data Slot(int slot) => Cupboard.memory.ItemList[slot / Ship.Columns][slot % Ship.Columns];

    // Runs each command in a frame of its own, then the frames it asked to wait for.
    internal string Run(params string[] lines) =>
        string.Join("\n", lines.Select(line =>
        {
            string output = Commands.Run(line);
            Frames(Math.Max(Commands.WaitSeconds, Step));
            return output;
        }));

    internal static void Frames(float seconds)
    {
        for (float t = 0f; t < seconds; t += Step) EngineLoop.RunFrame(Step);
    }

    internal GrabbableObject Real(int slot) => Cupboard.placedItems.TryGetValue(slot, out GrabbableObject item) && item != null ? item : null;

    internal GameObject StandInRoot(int slot)
    {
        Transform place = Cupboard.placePositions[slot];
        return Enumerable.Range(0, place.childCount).Select(i => place.GetChild(i)).FirstOrDefault(t => t.name == "SSSPLUS_StandIn_" + slot)?.gameObject;
    }

    // The plugin's private members, for the rules that only they expose.
    internal static object Call(string method, params object[] args) =>
        typeof(StandInSystem).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    internal static object Field(string name) => typeof(StandInSystem).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    internal static object Member(object target, string name) => target.GetType().GetField(name).GetValue(target);

    public void Dispose()
    {
        foreach (ConfigEntryBase entry in new ConfigEntryBase[] { Plus.AutoStoreMoons, Plus.UseTextStandIns, Plus.TeamWipeScrap, Plus.VerboseLogging })
            entry.BoxedValue = entry.DefaultValue;
        Ship.Dispose();
        Console.SetOut(console);
    }
}
