using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Example;

/// <summary>
/// Loads the plugins as BepInEx does: each is a component of one manager object that outlives
/// every scene, so each gets its Awake; the cupboard mod comes first, since the plugin depends on it.
/// </summary>
internal static class PluginLoader
{
    internal static IReadOnlyList<BaseUnityPlugin> Load()
    {
        GameObject manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        return new BaseUnityPlugin[]
        {
            manager.AddComponent<SelfSortingStorage.Plugin>(),
            manager.AddComponent<global::SelfSortingStoragePLUS.SelfSortingStoragePLUS>()
        };
    }
}
