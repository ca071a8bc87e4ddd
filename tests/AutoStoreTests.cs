/*
 * Checks that terminal purchases made while the ship is on a moon named in the AutoStoreMoons
 * setting go straight into the cupboard, and that the dropship still gets them when the moon, the
 * phase, the shop index or a missing cupboard rules that out. Each test starts from a world whose
 * setting lists Gordion and Experimentation, with the ship landed on Experimentation.
 */
using System.Linq;
using Xunit;
using Plus = SelfSortingStoragePLUS.SelfSortingStoragePLUS;

namespace Tests;

public class AutoStoreTests
{
    static World OnAutoStoreMoon()
    {
        World world = new World();
        world.Run("set \"Terminal Purchases\" AutoStoreMoons \"71 Gordion, Experimentation\"", "moon 41 Experimentation", "phase landed");
        return world;
    }

    [Fact]
    public void PurchasesByTheHostAndByAClientGoIntoTheCupboardInsteadOfTheDropship()
    {
        using World world = OnAutoStoreMoon();
        // The host buys index 0 three times and a client sends indices 0, 2 and 2, so slot 0 holds
        // 3 + 1 = 4 Flashlights and slot 1 holds two Gold bars; the credit check implies prices of
        // 15 and 40.
        world.Run("buy 0 3", "buy-rpc 0 2 2");
        Assert.Equal(("lethal_company/Flashlight", 4), (world.Slot(0).Id, world.Slot(0).Quantity));
        Assert.Equal(("lethal_company/Gold bar", 2), (world.Slot(1).Id, world.Slot(1).Quantity));
        Assert.Empty(world.Ship.Terminal.orderedItemsFromTerminal);
        Assert.Equal(0, world.Ship.Terminal.numberOfItemsInDropship);
        Assert.Equal(1000 - 3 * 15 - 15 - 2 * 40, world.Ship.Terminal.groupCredits);
    }

    [Fact]
    public void TheMoonGateNeedsAListedMoonAndALandedOrDescendingShip()
    {
        using World world = OnAutoStoreMoon();
        world.Run("moon 71 GORDION");
        Assert.True(Plus.IsAutoStoreEnabledOnCurrentMoon());
        // Blank entries are skipped, the bare name in any case still matches the current moon, and
        // a descending ship counts as on it.
        world.Run("set \"Terminal Purchases\" AutoStoreMoons \" , ,gordion\"", "phase descend");
        Assert.True(Plus.IsAutoStoreEnabledOnCurrentMoon());
        world.Run("phase orbit");
        Assert.False(Plus.IsAutoStoreEnabledOnCurrentMoon());
        world.Run("phase leaving");
        Assert.False(Plus.IsAutoStoreEnabledOnCurrentMoon());
        world.Run("phase landed", "moon 8 Titan");
        Assert.False(Plus.IsAutoStoreEnabledOnCurrentMoon());
        world.Run("set \"Terminal Purchases\" AutoStoreMoons \" , \"", "moon 71 Gordion");
        Assert.False(Plus.IsAutoStoreEnabledOnCurrentMoon());
        world.Run("buy 1 2");
        Assert.Equal(new[] { 1, 1 }, world.Ship.Terminal.orderedItemsFromTerminal);
        Assert.Equal(2, world.Ship.Terminal.numberOfItemsInDropship);
    }

    [Fact]
    public void RepeatedIndicesBecomeOneStackPerItemAndTheDropshipCountIsCorrected()
    {
        using World world = OnAutoStoreMoon();
        // One Gold bar, then three more with two Flashlights, then four Flashlights: 1 + 3 = 4 and
        // 2 + 4 = 6, in the order each kind first arrived.
        world.Run("buy-rpc 2", "buy-rpc 2 0 2 0 2", "buy 0 4");
        Assert.Equal(("lethal_company/Gold bar", 4), (world.Slot(0).Id, world.Slot(0).Quantity));
        Assert.Equal(("lethal_company/Flashlight", 6), (world.Slot(1).Id, world.Slot(1).Quantity));
        Assert.Equal(2, world.Cupboard.memory.Size);
        Assert.Equal(0, world.Ship.Terminal.numberOfItemsInDropship);
    }

    [Fact]
    public void AnIndexOutsideTheShopOrNoSpawnedCupboardKeepsTheDropship()
    {
        using World world = OnAutoStoreMoon();
        world.Run("buy-rpc 0 99");
        Assert.Equal(new[] { 99 }, world.Ship.Terminal.orderedItemsFromTerminal);
        Assert.Equal(1, world.Slot(0).Quantity);

        // With the cupboard despawned, every unit of the new purchase stays in the dropship beside
        // the out-of-range entry.
        world.Cupboard.NetworkObject.Despawn(false);
        world.Run("buy 0 2");
        Assert.Equal(new[] { 99, 0, 0 }, world.Ship.Terminal.orderedItemsFromTerminal);
        Assert.Equal(3, world.Ship.Terminal.numberOfItemsInDropship);
        Assert.Equal(1, world.Slot(0).Quantity);
    }

    [Fact]
    public void StoredScrapGetsAValueInItsRangeTimesTheMultiplier()
    {
        using World world = OnAutoStoreMoon();
        RoundManager.Instance.scrapValueMultiplier = 0.5f;
        world.Run("buy-rpc " + string.Join(" ", Enumerable.Repeat(2, 30)));
        Assert.Equal(30, world.Slot(0).Values.Count);
        Assert.All(world.Slot(0).Values, value => Assert.InRange(value, 20, 40));
        // With a 0.5 multiplier all 30 values fall between 20 and 40, and not all of them are
        // equal, so each unit gets its own roll.
        Assert.Contains(world.Slot(0).Values, value => value != world.Slot(0).Values[0]);
    }
}
