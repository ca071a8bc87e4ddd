using System.IO;
using BepInEx;
using HarmonyLib;
using SelfSortingStorage.Cupboard;
using SelfSortingStoragePLUS;
using SelfSortingStoragePLUS.StandIns;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void LoadingBindsTheSettingsRegistersTheSwapKeysAndPatchesTheGame()
    {
        using World world = new World();
        string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, MyPluginInfo.PLUGIN_GUID + ".cfg"));
        Assert.Contains("AutoStoreMoons = 71 Gordion, Shutter", config);
        Assert.Contains("UseTextStandIns = false", config);
        Assert.Contains("StoredScrap = ExposeInternalStorage", config);
        Assert.Contains("Log Info = false", config);
        Assert.Equal("[", StandInKeybinds.KeyName(false));
        Assert.Equal("]", StandInKeybinds.KeyName(true));
        // The owners list holds the id of every Harmony instance that patched the method.
        Assert.Contains(MyPluginInfo.PLUGIN_GUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(Terminal), nameof(Terminal.BuyItemsServerRpc))).Owners);
        Assert.Contains(MyPluginInfo.PLUGIN_GUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(SmartCupboard), "Update")).Owners);
        Assert.True(StandInSystem.Enabled);
    }
}
