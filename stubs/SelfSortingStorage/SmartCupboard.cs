// Stand-in for the Smart Cupboard mod's cupboard: storing the held item as data, spawning a real
// item on a place from that data, taking a unit out when a placed item is grabbed, and the
// quantity labels.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace SelfSortingStorage.Cupboard;

public class SmartCupboard : NetworkBehaviour
{
    public SmartMemory memory;
    public Transform[] placePositions = Array.Empty<Transform>();
    public TMP_Text[] quantitiesTexts = Array.Empty<TMP_Text>();
    public Dictionary<int, GrabbableObject> placedItems = new Dictionary<int, GrabbableObject>();
    public InteractTrigger triggerScript;

    // A placed item that a player picked up takes its unit out of the memory.
    private void Update()
    {
        if (!IsServer) return;
        foreach (KeyValuePair<int, GrabbableObject> placed in placedItems.ToList())
        {
            if (placed.Value == null || !(placed.Value.isHeld || placed.Value.heldByPlayerOnServer)) continue;
            placedItems.Remove(placed.Key);
            int rowLength = memory.ItemList[0].Count;
            SmartMemory.Data data = memory.ItemList[placed.Key / rowLength][placed.Key % rowLength];
            if (!data.IsValid()) continue;
            data.Quantity--;
            foreach (System.Collections.IList units in new System.Collections.IList[] { data.Values, data.Saves, data.States })
                if (units.Count > 0) units.RemoveAt(units.Count - 1);
            if (data.Quantity <= 0)
            {
                memory.ItemList[placed.Key / rowLength][placed.Key % rowLength] = new SmartMemory.Data();
                memory.Size--;
            }
            UpdateDisplayedQuantityClientRpc(placed.Key, Math.Max(0, data.Quantity));
        }
    }

    /// <summary>
    /// The player's interaction: the held item goes into the memory, on its stack or in a new slot
    /// that gets a real item. False when the cupboard refuses it.
    /// </summary>
    public bool StoreHeldItem(PlayerControllerB player)
    {
        if (!Effects.IsTriggerValid(player)) return false;
        bool full = memory.IsFull();
        if (full && ServerCheckingIsFull(player)) return false;
        SmartMemory.Data data = new SmartMemory.Data(player.currentlyHeldObjectServer);
        int insertedAt = 0;
        bool newSlot;
        try
        {
            newSlot = memory.StoreData(data, ref insertedAt, full);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        player.DespawnHeldObject();
        if (newSlot)
        {
            SpawnItem(data, insertedAt, false);
            return true;
        }
        int rowLength = memory.ItemList[0].Count;
        UpdateDisplayedQuantityClientRpc(insertedAt, memory.ItemList[insertedAt / rowLength][insertedAt % rowLength].Quantity);
        if (placedItems.TryGetValue(insertedAt, out GrabbableObject placed) && placed != null)
            PlayDropSFXClientRpc(new NetworkObjectReference(placed.NetworkObject));
        return true;
    }

    // Full unless a real item on a place is of the held kind and can take it on its stack.
    private bool ServerCheckingIsFull(PlayerControllerB player)
    {
        GrabbableObject held = player.currentlyHeldObjectServer;
        return held == null || !placedItems.Values.Any(placed => placed != null && placed.itemProperties == held.itemProperties);
    }

    /// <summary>
    /// Spawns the real item of the slot's last unit on its place, shrunk when too big; a silent spawn
    /// plays no drop sound.
    /// </summary>
    private void SpawnItem(SmartMemory.Data data, int spawnIndex, bool silent)
    {
        Item item = Effects.GetItem(data.Id);
        if (item == null || spawnIndex < 0 || spawnIndex >= placePositions.Length) return;
        Transform place = placePositions[spawnIndex];
        GameObject copy = Instantiate(item.spawnPrefab, place.position, place.rotation, place);
        GrabbableObject grabbable = copy.GetComponent<GrabbableObject>();
        int unit = Math.Min(data.Quantity, data.Values.Count) - 1;
        grabbable.isInShipRoom = true;
        grabbable.isInElevator = true;
        if (unit >= 0)
        {
            grabbable.SetScrapValue(data.Values[unit]);
            if (item.saveItemVariable) grabbable.LoadItemSaveData(data.Saves[unit]);
            grabbable.scrapPersistedThroughRounds = data.States[unit];
        }

        Vector3 scale = item.spawnPrefab.transform.localScale;
        float offset = item.verticalOffset;
        BoxCollider box = copy.GetComponent<BoxCollider>();
        if (Plugin.config.rescaleItems.Value && box != null && Effects.ShouldRescale(box.bounds.extents, out float factor))
        {
            scale *= factor / 100f;
            offset *= factor / 100f;
        }
        // A place's Z axis points up out of its shelf.
        copy.transform.localScale = scale;
        copy.transform.localPosition = new Vector3(0f, 0f, offset);
        float yaw = place.eulerAngles.y + (grabbable.floorYRot == -1 ? 0f : grabbable.floorYRot + item.floorYOffset + 90f);
        copy.transform.rotation = Quaternion.Euler(item.restingRotation.x, yaw, item.restingRotation.z);

        placedItems[spawnIndex] = grabbable;
        NetworkObject networkObject = copy.GetComponent<NetworkObject>();
        networkObject.Spawn();
        UpdateDisplayedQuantityClientRpc(spawnIndex, data.Quantity);
        if (!silent) PlayDropSFXClientRpc(new NetworkObjectReference(networkObject));
    }

    private void PlayDropSFXClientRpc(NetworkObjectReference reference)
    {
        if (!reference.TryGet(out NetworkObject networkObject)) return;
        Item item = networkObject.GetComponent<GrabbableObject>().itemProperties;
        if (item.dropSFX != null) AudioSource.PlayClipAtPoint(item.dropSFX, networkObject.transform.position, 1f);
    }

    // It counts for the quantity cursor tip, which the stand-in HUD does not draw.
    private void UpdateNetworkQuantityClientRpc(ulong networkObjectId, bool reset)
    {
    }

    private void UpdateDisplayedQuantityClientRpc(int spawnIndex, int quantity) => UpdateDisplayedQuantity(spawnIndex, quantity);

    private void UpdateDisplayedQuantity(int spawnIndex, int quantity)
    {
        if (!Plugin.config.quantityDisplayActive.Value || spawnIndex < 0 || spawnIndex >= quantitiesTexts.Length) return;
        quantitiesTexts[spawnIndex].text = quantity > 0 ? quantity.ToString() : string.Empty;
    }

    private void SetSizeClientRpc(int size)
    {
        memory.Size = size;
    }
}
