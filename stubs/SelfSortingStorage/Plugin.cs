// Stand-in for the Smart Cupboard mod's plugin and its settings, which the plugin reads by name.
using BepInEx;
using BepInEx.Configuration;

namespace SelfSortingStorage;

[BepInPlugin("zigzag.SelfSortingStorage", "SelfSortingStorage", "1.5.3")]
public class Plugin : BaseUnityPlugin
{
    internal static CupboardConfig config { get; private set; }

    private void Awake()
    {
        config = new CupboardConfig(Config);
    }
}

public sealed class CupboardConfig
{
    public readonly ConfigEntry<bool> rescaleItems;
    public readonly ConfigEntry<bool> quantityDisplayActive;
    public readonly ConfigEntry<bool> quantityCursortipActive;

    internal CupboardConfig(ConfigFile file)
    {
        rescaleItems = file.Bind("Cupboard", "RescaleItems", true, "Shrinks items too big for a place so they fit.");
        quantityDisplayActive = file.Bind("Cupboard", "QuantityDisplay", true, "Shows each place's quantity under it.");
        quantityCursortipActive = file.Bind("Cupboard", "QuantityCursortip", false, "Shows a placed item's quantity in its cursor tip.");
    }
}
