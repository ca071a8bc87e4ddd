// Stand-in for the Smart Cupboard mod's helpers: item lookup by id, the rescale rule for big items,
// and whether a player may store into the cupboard now.
using System.Collections.Generic;
using GameNetcodeStuff;
using SelfSortingStorage.Cupboard;
using UnityEngine;

namespace SelfSortingStorage;

internal static class Effects
{
    // The domain of the base game's items in an id "<domain>/<itemName>".
    internal const string VanillaDomain = "lethal_company";

    // Half the size of a place: an item reaching further out is shrunk to this.
    const float LargestExtent = 0.25f;

    internal static Item GetItem(string id)
    {
        int slash = id.IndexOf('/');
        if (slash < 0 || id.Substring(0, slash) != VanillaDomain) return SmartMemory.CacheItems.GetValueOrDefault(id);
        string name = id.Substring(slash + 1);
        return StartOfRound.Instance == null ? null : StartOfRound.Instance.allItemsList.itemsList.Find(item => item.itemName == name);
    }

    // The factor is a percentage of the item's own scale.
    internal static bool ShouldRescale(Vector3 extents, out float factor)
    {
        float largest = Mathf.Max(extents.x, extents.y, extents.z);
        factor = largest > LargestExtent ? 100f * LargestExtent / largest : 100f;
        return largest > LargestExtent;
    }

    // Storing needs an item in hand and a ship that is not moving: in orbit or landed.
    internal static bool IsTriggerValid(PlayerControllerB player)
    {
        StartOfRound round = StartOfRound.Instance;
        return player.currentlyHeldObjectServer != null && round != null && (round.inShipPhase || round.shipHasLanded);
    }
}
