using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using SelfSortingStoragePLUS.StandIns;
using UnityEngine;
using Xunit;

namespace Tests;

public class StandInTests
{
    const string Flashlight = "lethal_company/Flashlight";

    [Fact]
    public void StoredItemsShowAsStandInsAndAnAimedSlotLendsItsRealItem()
    {
        using World world = new World();
        world.Run("hold Flashlight", "store", "hold Flashlight", "store", "hold Shovel", "store", "wait 3", "phase landed", "wait 1");
        Assert.Equal(("2", "1"), (world.Cupboard.quantitiesTexts[0].text, world.Cupboard.quantitiesTexts[1].text));
        Assert.True(world.StandInRoot(0).activeSelf && world.StandInRoot(0).GetComponentInChildren<MeshRenderer>().enabled);
        Assert.True(world.StandInRoot(1).activeSelf && world.StandInRoot(1).GetComponentInChildren<MeshRenderer>().enabled);
        Assert.Empty(world.Cupboard.placedItems);
        Assert.True(StandInSystem.TryGetPoseOverride(0, Flashlight, world.Cupboard.placePositions[0].rotation, out _));

        world.Run("aim 0", "wait 2");
        GrabbableObject real = world.Real(0);
        Assert.False(world.StandInRoot(0).activeSelf);
        Assert.True(real.GetComponentInChildren<MeshRenderer>().enabled);
        Assert.Equal(world.StandInRoot(0).transform.localPosition, real.transform.localPosition);
        string shown = world.Run("show");
        Assert.Contains("highlight: slot 0", shown);
        Assert.Contains("tips: <b>Flashlight</b> | Move to previous row : [ | Move right : ]", shown);
        Assert.Contains("crosshair: drawn", shown);

        // The right key swaps the aimed slot with its neighbour, so the Shovel moves to slot 0.
        world.Run("press right", "wait 1");
        Assert.Equal(("lethal_company/Shovel", Flashlight), (world.Slot(0).Id, world.Slot(1).Id));

        world.Run("aim none", "wait 2");
        Assert.Empty(world.Cupboard.placedItems);
        Assert.True(world.StandInRoot(0).activeSelf);
        world.Run("hold Shovel", "store", "wait 1");
        Assert.Equal("Shovel drop", AudioSource.lastPlayedClip.name);

        world.Run("set \"Stand-ins\" UseTextStandIns true", "aim 1", "wait 2", "grab", "wait 1");
        shown = world.Run("show");
        Assert.Contains("slot 0: lethal_company/Shovel x2 values [0, 0]; label \"2\"; stand-in text \"Shovel\"", shown);
        Assert.Contains("slot 1: lethal_company/Flashlight x1 values [0]; label \"1\"; stand-in text \"Flashlight\" outlined blue", shown);
        Assert.Contains("held: Flashlight", shown);
    }

    [Fact]
    public void SlotsReadFromTheTopRowDownAndOnlyNeighboursSwap()
    {
        using World world = new World();
        world.Run("hold Flashlight", "store", "hold Shovel", "store");
        object cup = World.Field("CurrentCup");
        // Reading order starts with the top row, slots 3 to 5, and then takes 0 to 2; two slots
        // are neighbours when they sit side by side in that order.
        Assert.True((bool)World.Call("EnsureReadingOrder", world.Cupboard, cup));
        Assert.Equal(new[] { 3, 4, 5, 0, 1, 2 }, (int[])World.Member(cup, "ReadingOrder"));

        // Slots 0 and 4 aren't neighbours, so the Flashlight stays in slot 0; of the two repeated
        // requests for slots 0 and 1, only one moves it.
        World.Call("HandleSwap", 1UL, 0, 4);
        World.Call("HandleSwap", 1UL, 3, 4);
        Assert.Equal(Flashlight, world.Slot(0).Id);
        World.Call("HandleSwap", 1UL, 0, 1);
        World.Call("HandleSwap", 1UL, 0, 1);
        Assert.Equal(Flashlight, world.Slot(1).Id);

        World.Frames(1f);
        // A real item that is being held blocks any swap of its slot.
        world.Real(1).isHeld = true;
        World.Call("HandleSwap", 1UL, 1, 2);
        Assert.Equal(Flashlight, world.Slot(1).Id);
    }

    [Fact]
    public void TheAimRayMustPassThroughTheItemsBoxInItsOwnSpace()
    {
        GameObject root = new GameObject("box");
        // The box is 0.2 by 0.2 by 0.6 around the root, so a ray from z = -1 meets its front face
        // at z = -0.3, 0.7 away, and a limit of 0.5 falls short.
        StandIn standIn = new StandIn(root, Flashlight) { HasBox = true, BoxSize = new Vector3(0.2f, 0.2f, 0.6f) };
        Ray ahead = new Ray(new Vector3(0f, 0f, -1f), Vector3.forward);
        Assert.True(standIn.RaycastBox(ahead, 5f, 0f, out float distance));
        Assert.Equal(0.7f, distance, 4);
        Assert.False(standIn.RaycastBox(ahead, 0.5f, 0f, out _));

        // At x = 0.12 the ray passes outside the 0.1 half-width; 0.03 of padding reaches it, but
        // halving the scale moves the box back out of reach.
        Ray beside = new Ray(new Vector3(0.12f, 0f, -1f), Vector3.forward);
        Assert.False(standIn.RaycastBox(beside, 5f, 0f, out _));
        Assert.True(standIn.RaycastBox(beside, 5f, 0.03f, out _));
        root.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
        Assert.False(standIn.RaycastBox(beside, 5f, 0.03f, out _));

        root.transform.localScale = Vector3.one;
        // Turning the root 90 degrees about y lays the 0.6 length along x, so x = 0.25 hits, and a
        // ray that starts inside the box reports distance 0.
        root.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        Assert.True(standIn.RaycastBox(new Ray(new Vector3(0.25f, 0f, -1f), Vector3.forward), 5f, 0f, out _));
        Assert.True(standIn.RaycastBox(new Ray(Vector3.zero, Vector3.forward), 5f, 0f, out distance));
        Assert.Equal(0f, distance);
        UnityEngine.Object.Destroy(root);
    }

    [Fact]
    public void StatesAndPosesSurviveTheirEncoding()
    {
        // An id that contains the | separator must still round-trip along with its slot number.
        SlotState state = new SlotState(true, "modded/Odd|name", 12, true);
        object[] decoded = { World.Call("EncodeState", 4, state), null, null };
        Assert.True((bool)World.Call("TryDecodeState", decoded));
        Assert.Equal((4, state), ((int)decoded[1], (SlotState)decoded[2]));

        PoseOverride pose = new PoseOverride(new Vector3(0.1f, -0.2f, 1f / 3f), Quaternion.Euler(10f, 20f, 30f), new Vector3(0.7f, 0.7f, 0.7f),
            Quaternion.Euler(-90f, 45f, 0f), new[] { new PartPose("Model#0", false, Vector3.one, Quaternion.identity, Vector3.one) });
        // A malformed part entry is appended after the encoded pose; decoding skips it and keeps
        // the one real part.
        string payload = (string)World.Call("EncodePose", "2|" + Flashlight, pose) + "\u001Ebroken\u001F1\u001F1,2";
        object[] parsed = { payload, null, null };
        Assert.True((bool)World.Call("TryDecodePose", parsed));
        PoseOverride back = (PoseOverride)parsed[2];
        Assert.Equal("2|" + Flashlight, parsed[1]);
        Assert.Equal((pose.Position, pose.Rotation, pose.Scale, pose.ParentRotation), (back.Position, back.Rotation, back.Scale, back.ParentRotation));
        PartPose part = Assert.Single(back.Parts);
        Assert.Equal(("Model#0", false), (part.Path, part.Visible));
    }

    [Fact]
    public void PosesMatchPlacesByTheirRotationRelativeToTheShip()
    {
        using World world = new World();
        Transform place = world.Cupboard.placePositions[0];
        Dictionary<string, PoseOverride> poses = (Dictionary<string, PoseOverride>)World.Field("PoseOverrides");
        poses[StandInSystem.PoseKey(0, Flashlight)] = new PoseOverride(Vector3.zero, Quaternion.identity, Vector3.one,
            StandInSystem.RelativeToShip(place.rotation), null);

        // The pose was stored with the place's rotation relative to the ship, so it is still found
        // after the ship turns.
        world.Ship.Round.elevatorTransform.rotation = Quaternion.Euler(0f, 90f, 5f);
        Assert.True(StandInSystem.TryGetPoseOverride(0, Flashlight, place.rotation, out _));
        // A provisional Flashlight pose is also found at place 4, while a Shovel has none, a
        // 20-degree turn fails the match, and slot 1 has no pose of its own.
        Assert.True(StandInSystem.TryGetProvisionalPose(Flashlight, world.Cupboard.placePositions[4].rotation, out _));
        Assert.False(StandInSystem.TryGetProvisionalPose("lethal_company/Shovel", place.rotation, out _));
        Assert.False(StandInSystem.TryGetPoseOverride(0, Flashlight, place.rotation * Quaternion.Euler(0f, 0f, 20f), out _));
        Assert.False(StandInSystem.TryGetPoseOverride(1, Flashlight, world.Cupboard.placePositions[1].rotation, out _));
    }

    [Fact]
    public void QuantityLabelsStopAtNinetyNinePlus()
    {
        // Zero gives an empty label and anything over 99 shows as 99+; buying 1 Flashlight and
        // then 120 more takes slot 0 to 121.
        Assert.Equal(new[] { "", "1", "99", "99+" }, new[] { 0, 1, 99, 100 }.Select(StandInSystem.FormatQuantity));
        using World world = new World();
        world.Ship.Terminal.groupCredits = 10000;
        world.Run("set \"Terminal Purchases\" AutoStoreMoons Gordion", "phase landed", "buy 0 1", "wait 1", "buy 0 120", "wait 1");
        Assert.Equal("99+", world.Cupboard.quantitiesTexts[0].text);
    }

    [Fact]
    public void OnlyTheMostDetailedLevelIsCopiedAndItemsWithoutMeshesStayReal()
    {
        using World world = new World();
        StandIn standIn = StandInVisual.Build(world.Cupboard, 0, "lethal_company/Stop sign");
        Assert.Equal("Model", Assert.Single(standIn.Parts).Transform.name);
        standIn.Destroy();

        Assert.False(StandInVisual.CanBuild("lethal_company/Clipboard"));
        world.Run("hold Clipboard", "store", "phase landed", "wait 2");
        Assert.NotNull(world.Real(0));
        Assert.Null(world.StandInRoot(0));
    }
}
