/*
 * Drives a world through script commands to test how the cupboard takes, keeps and accounts for
 * stored items: it refuses new kinds when full, stores during flight, counts stored scrap in the
 * ship's value, sweeps it on a team wipe and removes loose duplicates after a load. Store expands
 * each item name into a hold command and a store command, so the second output line of a one-item
 * run is the store result.
 */
using System;
using System.Linq;
using HarmonyLib;
using SelfSortingStorage.Cupboard;
using UnityEngine;
using Xunit;

namespace Tests;

public class CupboardTests
{
    static readonly string[] SixKinds = { "Flashlight", "Shovel", "Gold bar", "Stop sign", "Brass bell", "Airhorn" };

    static string[] Store(params string[] items) => items.SelectMany(item => new[] { "hold " + item, "store" }).ToArray();

    [Fact]
    public void AFullCupboardOnlyTakesAKindThatAlreadyHasAStack()
    {
        using World world = new World();
        // Six kinds fill every slot, so a new kind is refused and stays in the player's hands,
        // while another Gold bar joins slot 2's stack, making 2.
        world.Run(Store(SixKinds));
        Assert.Equal("refused", world.Run(Store("Key")).Split('\n')[1]);
        Assert.Equal("stored", world.Run(Store("Gold bar")).Split('\n')[1]);
        Assert.Equal(2, world.Slot(2).Quantity);
        Assert.Equal("Key", world.Ship.Player.ItemSlots.Single(item => item != null).itemProperties.itemName);
    }

    [Fact]
    public void TheFullCheckCountsTheCupboardFullWhenItFails()
    {
        using World world = new World();
        world.Run(Store(SixKinds));
        world.Run("hold Key");
        // Clearing the held item's properties makes the full check fail, and a failed check
        // answers full rather than letting the item in.
        world.Ship.Player.currentlyHeldObjectServer.itemProperties = null;
        Assert.True((bool)AccessTools.Method(typeof(SmartCupboard), "ServerCheckingIsFull").Invoke(world.Cupboard, new object[] { world.Ship.Player }));
        Assert.Contains("Full check failed, treating the cupboard as full", world.Log);
    }

    [Fact]
    public void ItemsCanBeStoredWhileTheShipMoves()
    {
        using World world = new World();
        world.Run("phase descend");
        Assert.Equal("stored", world.Run(Store("Airhorn")).Split('\n')[1]);
        Assert.False(world.Ship.Round.inShipPhase);
    }

    [Fact]
    public void StoredScrapWithNoRealItemOutCountsInTheShipsScrap()
    {
        using World world = new World();
        world.Run(Store("Gold bar", "Gold bar", "Airhorn", "Shovel"));
        // After landing and three seconds no real item is out, yet the GetValueOfAllScrap total
        // equals the values stored in slots 0 and 1.
        world.Run("phase landed", "wait 3");
        Assert.Empty(world.Cupboard.placedItems);
        int stored = world.Slot(0).Values.Sum() + world.Slot(1).Values.Sum();
        Assert.Equal(stored, world.Ship.Round.GetValueOfAllScrap(true, false));
    }

    [Fact]
    public void OnlyNewScrapLeavesOutUnitsThatSurvivedEarlierRounds()
    {
        using World world = new World();
        world.Run("hold Airhorn");
        // Only the first Airhorn is marked as carried over from an earlier round, so the new-scrap
        // total is the second unit's value alone.
        world.Ship.Player.currentlyHeldObjectServer.scrapPersistedThroughRounds = true;
        world.Run("store", "hold Airhorn", "store", "phase landed", "wait 3");
        Assert.Equal(world.Slot(0).Values[1], world.Ship.Round.GetValueOfAllScrap(true, true));
    }

    [Fact]
    public void ATeamWipePutsStoredScrapThroughTheSweepUnlessItIsProtected()
    {
        using World world = new World();
        world.Run(Store("Gold bar", "Flashlight", "Airhorn"));
        world.Run("phase landed", "wait 1", "wipe", "wait 1");
        // The default setting lets the sweep take stored scrap: the Gold bar and Airhorn slots are
        // freed and only the Flashlight stack is left.
        Assert.Equal((false, "lethal_company/Flashlight", false), (world.Slot(0).IsValid(), world.Slot(1).Id, world.Slot(2).IsValid()));
        Assert.Equal(1, world.Cupboard.memory.Size);
        Assert.Contains("Team wipe: 0 of 2 stored scrap item(s) survived and stay in the cupboard; 2 slot(s) freed.", world.Log);

        world.Run(Store("Stop sign"));
        // The Stop sign fills the freed slot 0, and with ProtectAll the wipe leaves it in place,
        // so two stacks remain.
        world.Run("set \"Team Wipe\" StoredScrap ProtectAll", "wipe", "wait 1");
        Assert.Equal("lethal_company/Stop sign", world.Slot(0).Id);
        Assert.Equal(2, world.Cupboard.memory.Size);
    }

    [Fact]
    public void ScrapThatSurvivesAPartialSweepStaysInItsSlotWithItsOwnValues()
    {
        using World world = new World();
        world.Run(Store("Airhorn", "Airhorn", "Airhorn", "Airhorn"));
        world.Run("phase landed", "wait 1");
        Harmony harmony = new Harmony("tests.partial-sweep");
        // SweepEveryOther stands in for the game's end-of-round despawn during the wipe; the patch
        // is removed in finally so that later tests see the unpatched method.
        harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound)), new HarmonyMethod(typeof(CupboardTests), nameof(SweepEveryOther)));
        try
        {
            world.Run("wipe");
        }
        finally
        {
            harmony.UnpatchAll(harmony.Id);
        }
        SmartMemory.Data slot = world.Slot(0);
        Assert.Equal(2, slot.Quantity);
        Assert.Equal(Survivors.Select(s => s.scrapValue), slot.Values);
        Assert.Equal(new[] { 1, 3 }, slot.Saves);
        Assert.Equal(new[] { true, true }, slot.States);
        // The surviving objects are destroyed once their values and save data are folded back into
        // the slot.
        Assert.All(Survivors, survivor => Assert.True(survivor == null));
    }

    static GrabbableObject[] Survivors = Array.Empty<GrabbableObject>();

    // A sweep that, like some mods, only takes half of the ship's scrap; the survivors' save data
    // changed during the round.
    static bool SweepEveryOther()
    {
        // Returning false from this Harmony prefix skips the original despawn, and the units at
        // odd positions survive with save data 1 and 3, which are the Saves the test expects.
        GrabbableObject[] exposed = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(item => item.IsSpawned && item.itemProperties.isScrap).ToArray();
        for (int i = 0; i < exposed.Length; i++)
        {
            if (i % 2 == 0) exposed[i].NetworkObject.Despawn(true);
            else exposed[i].LoadItemSaveData(i);
        }
        Survivors = exposed.Where((_, i) => i % 2 == 1).ToArray();
        return false;
    }

    [Fact]
    public void AfterALoadTheLooseDuplicatesOfStoredItemsAreRemoved()
    {
        using World world = new World();
        world.Run(Store("Gold bar", "Flashlight", "Stop sign"));
        // Verbose logging is turned on so that the save, load and load-check lines get written;
        // afterwards only the cupboard's placed items remain as loose objects.
        world.Run("set \"Verbose Logging\" \"Log Info\" true", "wait 2", "save", "load", "wait 5");
        Assert.Contains("After load: removed 3 loose item(s) that duplicated stored items.", world.Log);
        Assert.Contains("Save: 3 slot(s) held a real item when the game saved.", world.Log);
        Assert.Contains("Load check (3 s after load)", world.Log);
        GrabbableObject[] items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
        Assert.Equal(3, items.Length);
        Assert.All(items, item => Assert.Contains(item, world.Cupboard.placedItems.Values));
    }
}
