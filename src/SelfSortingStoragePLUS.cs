using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SelfSortingStoragePLUS.StandIns;
using BepInEx.Logging;

namespace SelfSortingStoragePLUS;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
[BepInDependency("zigzag.SelfSortingStorage", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.HardDependency)]
public class SelfSortingStoragePLUS : BaseUnityPlugin
{
    /// <summary>
    /// The `null!` initializers only satisfy nullability checks; these properties stay null until
    /// Awake has run.
    /// </summary>
    internal static ConfigEntry<TeamWipeScrapMode> TeamWipeScrap { get; private set; } = null!;
    internal static ConfigEntry<bool> UseTextStandIns { get; private set; } = null!;
    public static SelfSortingStoragePLUS Instance { get; private set; } = null!;
    internal new static ManualLogSource Logger { get; private set; } = null!;
    /// <summary>
    /// Nullable because it is created lazily in Patch rather than in Awake.
    /// </summary>
    internal static Harmony? Harmony { get; private set; }
    internal static ConfigEntry<string> AutoStoreMoons { get; private set; } = null!;
    internal static ConfigEntry<bool> VerboseLogging { get; private set; } = null!;
    private void Awake()
    {
        // Set before anything else because Patch and IsAutoStoreEnabledOnCurrentMoon log through
        // this static property.
        Logger = base.Logger;
        Instance = this;

        AutoStoreMoons = Config.Bind(
            "Terminal Purchases",
            "AutoStoreMoons",
            "71 Gordion, Shutter",
            "Comma-separated list of moons where terminal purchases should be automatically stored in the SelfSortingStorage cupboard when possible (e.g. \"71 Gordion, Experimentation\"). " +
            "A moon matches if its name contains any entry in this list, case-insensitive, so \"Gordion\" also matches \"71 Gordion\". " +
            "Works from the moment the ship starts its descent. Leave blank to disable AutoStore on every moon.");

        UseTextStandIns = Config.Bind(
            "Stand-ins",
            "UseTextStandIns",
            false,
            "Client-side, applies immediately. When true, the Smart Cupboard shows each item's name as text (the game's font, white with a black outline) instead of a model of the item. Aiming at one outlines the text in blue.");

        TeamWipeScrap = Config.Bind(
            "Team Wipe",
            "StoredScrap",
            TeamWipeScrapMode.ExposeInternalStorage,
            "What happens to scrap stored in the Smart Cupboard when the whole team dies (host setting). " +
            "ExposeInternalStorage: every stored scrap unit goes through the wipe like scrap lying on the ship floor, so mods that only despawn part of the scrap thin out stacks too (6 stop signs with 50% despawn leaves about 3). " +
            "The survivors stay in the cupboard with the counter updated, and a slot with none left is freed. " +
            "ProtectAll: stored scrap is never exposed and always stays in the cupboard's memory, so no team wipe despawn can touch it. " +
            "This replaces SelfSortingStorage's own 'Prevent memory reset on death' for team wipes; being fired is still handled by SelfSortingStorage.");
        VerboseLogging = Config.Bind(
            "Verbose Logging",
            "Log Info",
            false,
            "Enable to get information logging on different stages of the patch.");
        StandInKeybinds.Initialize();
        // Runs after all Config.Bind calls, so any patched code that reads these entries finds
        // them already assigned.
        Patch();

        Logger.LogInfo($"{MyPluginInfo.PLUGIN_GUID} v{MyPluginInfo.PLUGIN_VERSION} has loaded!");
    }
    
    internal static void Patch()
    {
        // `??=` makes a repeated call reuse the same Harmony instance and ID instead of creating a
        // second one.
        Harmony ??= new Harmony(MyPluginInfo.PLUGIN_GUID);
        Harmony.PatchAll();
        StandInSystem.TryPatch(Harmony);

        Logger.LogDebug("Finished patching!");
    }

    /// <summary>
    /// Returns true only if the list is non-blank, a round exists, the ship has landed or is
    /// descending, the moon name is known, and some list entry occurs in that name.
    /// </summary>
    internal static bool IsAutoStoreEnabledOnCurrentMoon()
    {
        string list = AutoStoreMoons.Value;
        if (string.IsNullOrWhiteSpace(list))
            return false;

        StartOfRound round = StartOfRound.Instance;
        if (round == null)
            return false;

        // Descending means neither in ship phase nor leaving; the check below passes when the ship
        // has landed or is descending. In orbit inShipPhase is true, so without a landing the
        // method returns false.
        bool shipIsDescending = !round.inShipPhase && !round.shipIsLeaving;
        if (!round.shipHasLanded && !shipIsDescending)
        {
            if (VerboseLogging.Value)
            {
                Logger.LogInfo("[AutoStoreMoons] Ship is in orbit or leaving. Using normal dropship storage.");
            }

            return false;
        }

        string? currentMoon = round.currentLevel?.PlanetName;
        if (string.IsNullOrEmpty(currentMoon))
        {
            if (VerboseLogging.Value)
            {
                Logger.LogInfo("[AutoStoreMoons] Could not determine the current moon. Using normal dropship storage.");
            }

            return false;
        }

        // Example with the default "71 Gordion, Shutter": the entries trim to "71 Gordion" and
        // "Shutter", and a moon named "71 Gordion" matches the first. The Length check skips empty
        // entries such as those from ",,", since IndexOf with an empty string returns 0 and would
        // match every moon.
        foreach (string entry in list.Split(','))
        {
            string trimmed = entry.Trim();
            if (trimmed.Length > 0 &&
                currentMoon.IndexOf(trimmed, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        if (VerboseLogging.Value)
        {
            Logger.LogInfo($"[AutoStoreMoons] AutoStore is not enabled for the current moon \"{currentMoon}\". Using normal dropship storage.");
        }

        return false;
    }
}
