// Stand-in for the game's round: the ship's phase and moon, its scrap value, the end-of-round
// sweep, and the save of the ship's items that a load spawns back.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class SelectableLevel
{
    public string PlanetName;
}

public class AllItemsList
{
    public List<Item> itemsList = new List<Item>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool allPlayersDead;
    public SelectableLevel currentLevel = new SelectableLevel();
    public AllItemsList allItemsList = new AllItemsList();
    public Transform elevatorTransform;

    private void Awake()
    {
        Instance = this;
    }

    public int GetValueOfAllScrap(bool onlyScrapCollected = true, bool onlyNewScrap = false)
    {
        int total = 0;
        foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
        {
            if (item.itemProperties == null || !item.itemProperties.isScrap) continue;
            if (onlyScrapCollected && !item.isInShipRoom) continue;
            if (onlyNewScrap && item.scrapPersistedThroughRounds) continue;
            total += item.scrapValue;
        }
        return total;
    }

    // Every saved item comes back where it was saved, as loose scrap that survived earlier rounds.
    public void LoadShipGrabbableItems()
    {
        foreach (GameNetworkManager.SavedItem saved in GameNetworkManager.Instance.shipItemsSave)
        {
            Item item = allItemsList.itemsList[saved.ItemId];
            GameObject copy = Instantiate(item.spawnPrefab, saved.Position, saved.Rotation, elevatorTransform);
            GrabbableObject grabbable = copy.GetComponent<GrabbableObject>();
            grabbable.isInShipRoom = true;
            grabbable.isInElevator = true;
            grabbable.scrapPersistedThroughRounds = true;
            grabbable.SetScrapValue(saved.Value);
            if (item.saveItemVariable) grabbable.LoadItemSaveData(saved.SaveData);
            copy.GetComponent<NetworkObject>().Spawn();
        }
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    public float scrapValueMultiplier = 1f;

    private void Awake()
    {
        Instance = this;
    }

    // Items left outside the ship go; so does the ship's scrap when every player is dead.
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        bool wiped = StartOfRound.Instance.allPlayersDead;
        foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
        {
            if (!item.IsSpawned) continue;
            if (despawnAllItems || !item.isInShipRoom || (wiped && item.itemProperties.isScrap)) item.NetworkObject.Despawn(true);
        }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    internal readonly List<SavedItem> shipItemsSave = new List<SavedItem>();

    internal readonly record struct SavedItem(int ItemId, Vector3 Position, Quaternion Rotation, int Value, int SaveData);

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// In this stub the save is only a list in memory that LoadShipGrabbableItems reads back, so it
    /// does not outlive the process; the game writes the ship's items to its save file.
    /// </summary>
    public void SaveItemsInShip()
    {
        shipItemsSave.Clear();
        List<Item> known = StartOfRound.Instance.allItemsList.itemsList;
        foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
        {
            if (!item.isInShipRoom || !item.IsSpawned || !known.Contains(item.itemProperties)) continue;
            shipItemsSave.Add(new SavedItem(known.IndexOf(item.itemProperties), item.transform.position, item.transform.rotation, item.scrapValue,
                item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0));
        }
    }
}
