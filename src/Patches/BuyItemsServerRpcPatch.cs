/*
 * Routes items bought at the terminal on the server into a Smart Cupboard instead of the dropship.
 * A transpiler swaps the orderedItemsFromTerminal.AddRange call in BuyItemsServerRpc for
 * HandlePurchasedItems. A prefix and postfix on LoadNewNodeIfAffordable pull out the items that
 * call appended, pass them to the same handler, and lower the dropship counter by the number
 * stored. HandlePurchasedItems groups the batch by item index and records each item in the
 * cupboard's memory. It then spawns a new object or updates an existing stack through cached
 * reflection handles to the cupboard's private members. When the moon gate, reflection, cupboard
 * or terminal lookups fail, the whole batch goes back onto the dropship list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using SelfSortingStorage.Cupboard;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SelfSortingStoragePLUS.Patches;

[HarmonyPatch(typeof(Terminal))]
internal static class BuyItemsServerRpcPatch
{
    /// <summary>
    /// Cached handles to the cupboard's private members, shared by all calls; ResolveSssMembers
    /// fills them and HandlePurchasedItems invokes them only after it returns true.
    /// </summary>
    private static FieldInfo? PlacedItemsField;
    private static MethodInfo? SpawnItemMethod;
    private static MethodInfo? PlayDropSFXMethod;
    private static MethodInfo? UpdateNetworkQuantityMethod;
    private static MethodInfo? UpdateDisplayedQuantityMethod;
    private static MethodInfo? SetSizeMethod;

    private static bool ResolveSssMembers()
    {
        // Once all six are resolved no lookup happens; if any stayed null, all six are looked up
        // again and the errors are logged again on each purchase batch.
        if (PlacedItemsField != null &&
            SpawnItemMethod != null &&
            PlayDropSFXMethod != null &&
            UpdateNetworkQuantityMethod != null &&
            UpdateDisplayedQuantityMethod != null &&
            SetSizeMethod != null)
        {
            return true;
        }

        var cupboardType = typeof(SmartCupboard);

        PlacedItemsField = AccessTools.Field(cupboardType, "placedItems");

        // Overloads are chosen by exact parameter types, so a different signature leaves the
        // handle null instead of binding another method.
        SpawnItemMethod = AccessTools.Method(
            cupboardType,
            "SpawnItem",
            new[]
            {
                typeof(SmartMemory.Data),
                typeof(int),
                typeof(bool)
            });

        PlayDropSFXMethod = AccessTools.Method(
            cupboardType,
            "PlayDropSFXClientRpc",
            new[]
            {
                typeof(Unity.Netcode.NetworkObjectReference)
            });

        UpdateNetworkQuantityMethod = AccessTools.Method(
            cupboardType,
            "UpdateNetworkQuantityClientRpc",
            new[]
            {
                typeof(ulong),
                typeof(bool)
            });

        UpdateDisplayedQuantityMethod = AccessTools.Method(
            cupboardType,
            "UpdateDisplayedQuantityClientRpc",
            new[]
            {
                typeof(int),
                typeof(int)
            });

        SetSizeMethod = AccessTools.Method(
            cupboardType,
            "SetSizeClientRpc",
            new[]
            {
                typeof(int)
            });

        // A single missing member makes the result false, and the caller then sends the whole
        // batch to normal delivery.
        bool found =
            PlacedItemsField       != null &&
            SpawnItemMethod        != null &&
            PlayDropSFXMethod      != null &&
            UpdateNetworkQuantityMethod != null &&
            UpdateDisplayedQuantityMethod != null &&
            SetSizeMethod          != null;

        if (!found)
        {
            SelfSortingStoragePLUS.Logger.LogError(
                "[AutoStoreTerminalPurchases] Could not resolve one or more SelfSortingStorage 1.5.3 private methods/fields.");

            SelfSortingStoragePLUS.Logger.LogError(
                $"[AutoStoreTerminalPurchases] placedItems={PlacedItemsField != null}, " +
                $"SpawnItem={SpawnItemMethod != null}, " +
                $"PlayDropSFXClientRpc={PlayDropSFXMethod != null}, " +
                $"UpdateNetworkQuantityClientRpc={UpdateNetworkQuantityMethod != null}, " +
                $"UpdateDisplayedQuantityClientRpc={UpdateDisplayedQuantityMethod != null}, " +
                $"SetSizeClientRpc={SetSizeMethod != null}");
        }

        return found;
    }

    /// <summary>
    /// Returns the first spawned cupboard this instance runs as server; with several cupboards the
    /// winner depends on FindObjectsOfType order, and on a client or before any spawn it returns
    /// null.
    /// </summary>
    private static SmartCupboard? FindCupboard()
    {
        var spawnedCupboards = Object.FindObjectsOfType<SmartCupboard>();

        foreach (var cupboard in spawnedCupboards)
        {
            if (cupboard != null &&
                cupboard.IsSpawned &&
                cupboard.IsServer)
            {
                return cupboard;
            }
        }

        return null;
    }

    [HarmonyPatch(nameof(Terminal.BuyItemsServerRpc))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction>? Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var codes = new List<CodeInstruction>(instructions);

        // The call is found by matching this method, so any other call in the RPC body is left
        // alone.
        var addRangeMethod = AccessTools.Method(typeof(List<int>), nameof(List<int>.AddRange));

        var replacementMethod = AccessTools.Method(
            typeof(BuyItemsServerRpcPatch),
            nameof(HandlePurchasedItems));

        // If either lookup fails the IL is returned unchanged and purchases keep the stock
        // dropship behaviour.
        if (addRangeMethod == null || replacementMethod == null)
        {
            SelfSortingStoragePLUS.Logger.LogError(
                "[AutoStoreTerminalPurchases] Could not resolve terminal purchase patch methods.");

            return codes;
        }

        // Only the first matching call is replaced, because the loop returns right after the swap.
        for (int i = 0; i < codes.Count; i++)
        {
            if (!codes[i].Calls(addRangeMethod))
                continue;

            // BuyItemsServerRpc invokes the instance method:
            // orderedItemsFromTerminal.AddRange(buyRequest);
            //
            // Replace the method call while preserving the same
            // evaluation stack shape: instance + argument.
            codes[i] = new CodeInstruction(OpCodes.Call, replacementMethod);

            SelfSortingStoragePLUS.Logger.LogDebug(
                "[AutoStoreTerminalPurchases] Successfully replaced terminal purchase AddRange().");

            return codes;
        }

        // No match means BuyItemsServerRpc runs unmodified and every purchase from it goes to the
        // dropship.
        SelfSortingStoragePLUS.Logger.LogWarning(
            "[AutoStoreTerminalPurchases] Could not find terminal purchase AddRange().");

        return codes;
    }

    [HarmonyPatch(nameof(Terminal.LoadNewNodeIfAffordable))]
    [HarmonyPrefix]
    private static void LoadNewNodeIfAffordablePrefix(
        Terminal __instance,
        TerminalNode node,
        out int __state)
    {
        // __state carries the pending list length into the postfix; -1 tells the postfix to do
        // nothing, for clients and for nodes that buy nothing (buyItemIndex -1).
        if (!__instance.IsServer ||
            node.buyItemIndex == -1)
        {
            __state = -1;
            return;
        }

        // Example: two items already waiting for the dropship gives __state 2.
        __state = __instance.orderedItemsFromTerminal.Count;
    }

    [HarmonyPatch(nameof(Terminal.LoadNewNodeIfAffordable))]
    [HarmonyPostfix]
    private static void LoadNewNodeIfAffordablePostfix(
        Terminal __instance,
        TerminalNode node,
        int __state)
    {
        if (__state < 0)
            return;

        // Example: __state 2 and the game appended three purchases, so the count is 5 and
        // addedCount is 3.
        int addedCount = __instance.orderedItemsFromTerminal.Count - __state;

        if (addedCount <= 0)
            return;

        // Purchases made through LoadNewNodeIfAffordable() do not pass
        // through the transpiled BuyItemsServerRpc() path. Intercept those
        // just-added purchases here so they are auto-stored too.

        var boughtItems = __instance.orderedItemsFromTerminal.GetRange(__state, addedCount);

        // GetRange copies the new entries first, so they are removed from the list and only the
        // ones the handler does not store are appended back.
        __instance.orderedItemsFromTerminal.RemoveRange(__state, addedCount);

        // Baseline for measuring how many of the batch the handler sent back to delivery.
        int dropshipCountBefore = __instance.orderedItemsFromTerminal.Count;

        HandlePurchasedItems(
            __instance.orderedItemsFromTerminal,
            boughtItems);

        // Example: of 3 bought, 2 stored and 1 re-added gives deliveredItems 1 and storedItems 2,
        // so the counter drops by 2.
        int deliveredItems =
            __instance.orderedItemsFromTerminal.Count - dropshipCountBefore;

        int storedItems = addedCount - deliveredItems;

        // The game incremented this counter in LoadNewNodeIfAffordable().
        // AutoStore'd items do not belong in the dropship delivery
        // counter, so subtract only the delta.
        if (storedItems > 0)
        {
            __instance.numberOfItemsInDropship -= storedItems;

            // Clients receive the corrected counter together with the unchanged credit total.
            __instance.SyncGroupCreditsClientRpc(
                __instance.groupCredits,
                __instance.numberOfItemsInDropship);
        }
    }

    /// <summary>
    /// Takes the same two arguments the replaced AddRange call had: the pending dropship list and
    /// the bought batch. Every item is either recorded in the cupboard or appended to orderedItems,
    /// so none is dropped.
    /// </summary>
    private static void HandlePurchasedItems(
        List<int> orderedItems,
        List<int> boughtItems)
    {
        // An empty or null batch adds nothing to the dropship list.
        if (boughtItems == null || boughtItems.Count == 0)
            return;

        // Per-moon gate. Disabled moons always keep normal terminal/dropship behavior.
        if (!SelfSortingStoragePLUS.IsAutoStoreEnabledOnCurrentMoon())
        {
            orderedItems.AddRange(boughtItems);

            return;
        }

        // Each early return below hands the whole batch to the dropship unchanged.
        if (!ResolveSssMembers())
        {
            orderedItems.AddRange(boughtItems);

            return;
        }

        var cupboard = FindCupboard();

        if (cupboard == null)
        {
            SelfSortingStoragePLUS.Logger.LogWarning(
                "[AutoStoreTerminalPurchases] No spawned server-side Smart Cupboard found. Using normal dropship storage.");

            orderedItems.AddRange(boughtItems);

            return;
        }

        // FindObjectOfType is used for broad Terminal compatibility.
        // BuyItemsServerRpc only runs on the host/server, so this Terminal
        // is the correct object for that authoritative purchase path.
        var terminal = Object.FindObjectOfType<Terminal>();

        if (terminal == null)
        {
            orderedItems.AddRange(boughtItems);

            return;
        }

        // Collapse this batch into one SSS update per unique item index.
        var quantitiesByIndex = new Dictionary<int, int>();
        var orderedUniqueIndices = new List<int>();

        // Example: batch [5, 3, 5, 5] gives quantities {5: 3, 3: 1} and orderedUniqueIndices [5,
        // 3], keeping first-seen order.
        foreach (int itemIndex in boughtItems)
        {
            if (quantitiesByIndex.TryGetValue(itemIndex, out int existingQty))
            {
                quantitiesByIndex[itemIndex] = existingQty + 1;
            }
            else
            {
                quantitiesByIndex[itemIndex] = 1;
                orderedUniqueIndices.Add(itemIndex);
            }
        }

        // Passed by reference to every StoreData call across all indices; after the first item of
        // an index it holds the slot read below as spawnIndex.
        int insertedAt = 0;

        foreach (int itemIndex in orderedUniqueIndices)
        {
            int quantity = quantitiesByIndex[itemIndex];

            // Items that StoreData recorded are kept by the cupboard, so only the rest may fall
            // back to delivery.
            int unstored = quantity;

            try
            {
                // Out-of-range indices, a missing prefab or a prefab without GrabbableObject send
                // all copies of that index to delivery; continue inside try skips the catch.
                if (itemIndex < 0 ||
                    itemIndex >= terminal.buyableItemsList.Length)
                {
                    for (int i = 0; i < quantity; i++)
                        orderedItems.Add(itemIndex);

                    continue;
                }

                var terminalItem = terminal.buyableItemsList[itemIndex];

                if (terminalItem == null ||
                    terminalItem.spawnPrefab == null)
                {
                    for (int i = 0; i < quantity; i++)
                        orderedItems.Add(itemIndex);

                    continue;
                }

                var grabbableObject = terminalItem.spawnPrefab
                    .GetComponent<GrabbableObject>();

                if (grabbableObject == null)
                {
                    for (int i = 0; i < quantity; i++)
                        orderedItems.Add(itemIndex);

                    continue;
                }

                // Build every scrap roll first so UnityEngine.Random order
                // remains one roll per purchased item.
                var dataList = new List<SmartMemory.Data>(quantity);

                for (int i = 0; i < quantity; i++)
                {
                    // Each purchased copy gets its own Data built from the prefab's
                    // GrabbableObject.
                    var data = new SmartMemory.Data(grabbableObject);

                    if (terminalItem.isScrap)
                    {
                        // Min and Max tolerate swapped bounds, and maxValue + 1 makes the integer
                        // Random.Range include the upper bound.
                        int minValue = Mathf.Min(
                            terminalItem.minValue,
                            terminalItem.maxValue);

                        int maxValue = Mathf.Max(
                            terminalItem.minValue,
                            terminalItem.maxValue);

                        int baseValue = UnityEngine.Random.Range(
                            minValue,
                            maxValue + 1);

                        // Example: roll 60 with multiplier 0.4 stores RoundToInt(24) = 24; without
                        // a RoundManager the raw roll is stored.
                        data.Values[0] =
                            RoundManager.Instance != null
                                ? Mathf.RoundToInt(
                                    baseValue *
                                    RoundManager.Instance.scrapValueMultiplier)
                                : baseValue;
                    }

                    dataList.Add(data);
                }

                bool appendedToNewSlot = false;
                int spawnIndex = -1;

                for (int i = 0; i < dataList.Count; i++)
                {
                    bool wasNewSlot = cupboard.memory.StoreData(
                        dataList[i],
                        ref insertedAt,
                        false);

                    // Decremented after each StoreData call returns, so if the third of four calls
                    // throws, unstored is 2 and the catch delivers two.
                    unstored--;

                    // The first item decides the target slot and whether that slot is new.
                    if (i == 0)
                    {
                        appendedToNewSlot = wasNewSlot;
                        spawnIndex = insertedAt;
                        continue;
                    }

                    // Later items are expected to stack into the first item's slot.
                    if (wasNewSlot)
                    {
                        SelfSortingStoragePLUS.Logger.LogWarning(
                            $"[AutoStoreTerminalPurchases] Batch purchase for {terminalItem.itemName} " +
                            $"unexpectedly created another cupboard slot at index {insertedAt}.");

                        // An item that took a separate slot is spawned there and no longer counts
                        // toward the first slot's batch.
                        SpawnItemMethod.Invoke(
                            cupboard,
                            new object[] { dataList[i], insertedAt, false });

                        // Keeps the first slot's count to the items that landed there; example:
                        // quantity 3 with one stray slot leaves 2.
                        quantity--;
                    }
                }

                if (cupboard.memory.IsFull())
                {
                    // One size update per batch.
                    SetSizeMethod.Invoke(cupboard, new object[] { cupboard.memory.Size });
                }

                // A new slot gets one spawned object carrying the full count; otherwise the object
                // already in that slot is updated.
                if (appendedToNewSlot)
                {
                    var spawnData = dataList[0];

                    spawnData.Quantity = quantity;

                    SpawnItemMethod.Invoke(
                        cupboard,
                        new object[] { spawnData, spawnIndex, false });
                }
                else
                {
                    HandleStackedItem(cupboard, spawnIndex, quantity);
                }
            }
            catch (Exception exception)
            {
                // Items already recorded by StoreData stay in the cupboard and are not delivered
                // twice.
                SelfSortingStoragePLUS.Logger.LogError(
                    "[AutoStoreTerminalPurchases] Failed to store purchased " +
                    $"item index {itemIndex}: {exception}");

                // On any failure the items of this index that StoreData did not record fall back
                // to delivery.
                for (int i = 0; i < unstored; i++)
                    orderedItems.Add(itemIndex);
            }
        }
    }

    /// <summary>
    /// Updates the object already placed in spawnIndex after items were stacked onto it. It plays
    /// one drop sound, sends one quantity RPC per added item, then sends the slot's total from
    /// memory as the displayed count. A missing dictionary, object or handle makes it skip that
    /// step or return, and the items stay recorded in memory.
    /// </summary>
    private static void HandleStackedItem(
        SmartCupboard cupboard,
        int spawnIndex,
        int quantityToAdd)
    {
        if (PlacedItemsField == null)
            return;

        // Maps slot index to the object placed there; with no object at spawnIndex nothing visible
        // is updated.
        var placedItems =
            PlacedItemsField.GetValue(cupboard) as Dictionary<int, GrabbableObject>;

        if (placedItems == null)
            return;

        if (!placedItems.TryGetValue(
                spawnIndex,
                out var grabbableObject))
        {
            return;
        }

        if (grabbableObject == null)
            return;

        if (PlayDropSFXMethod != null &&
            grabbableObject.NetworkObject != null)
        {
            PlayDropSFXMethod.Invoke(
                cupboard,
                new object[]
                {
                    new Unity.Netcode.NetworkObjectReference(
                        grabbableObject.NetworkObject)
                });
        }

        // These are the visible stack-count increments.
        // Doing it once per added item also keeps the
        // host's local NetworkQuantity in sync for interaction.
        if (UpdateNetworkQuantityMethod != null &&
            grabbableObject.NetworkObject != null)
        {
            // Example: three stacked items send three RPCs for the same NetworkObjectId.
            for (int i = 0; i < quantityToAdd; i++)
            {
                UpdateNetworkQuantityMethod.Invoke(
                    cupboard,
                    new object[]
                    {
                        grabbableObject.NetworkObjectId,
                        false
                    });
            }
        }

        if (UpdateDisplayedQuantityMethod != null)
        {
            // SmartMemory.ItemList is private, so access it by reflection.
            FieldInfo? itemListField = AccessTools.Field(
                typeof(SmartMemory),
                "ItemList");

            if (itemListField != null)
            {
                var itemList =
                    itemListField.GetValue(cupboard.memory) as List<List<SmartMemory.Data>>;

                if (itemList != null &&
                    itemList.Count > 0 &&
                    itemList[0].Count > 0)
                {
                    // Memory is read as chunks whose width comes from the first chunk, and
                    // spawnIndex is a flat index; example: width 4 and index 9 give chunk 2, slot
                    // 1.
                    int maxWidth = itemList[0].Count;

                    int chunkIndex = spawnIndex / maxWidth;
                    int slotIndex = spawnIndex % maxWidth;

                    // An index outside memory skips the display update instead of throwing.
                    if (chunkIndex >= 0 &&
                        chunkIndex < itemList.Count &&
                        slotIndex >= 0 &&
                        slotIndex < itemList[chunkIndex].Count)
                    {
                        var slotData = itemList[chunkIndex][slotIndex];

                        if (slotData.IsValid())
                        {
                            // Sends the slot's total quantity after stacking, not the number just
                            // added.
                            UpdateDisplayedQuantityMethod.Invoke(
                                cupboard,
                                new object[]
                                {
                                    spawnIndex,
                                    slotData.Quantity
                                });
                        }
                    }
                }
            }
        }
    }
}
