// Stand-in for the game's items: the Item definition, the grabbable object that a spawned item
// carries, its scan node and the interact trigger.
using UnityEngine;
using Unity.Netcode;

public class Item
{
    public string itemName;
    public GameObject spawnPrefab;
    public int creditsWorth;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public float verticalOffset;
    public int floorYOffset;
    public Vector3 restingRotation;
    public AudioClip dropSFX;
    public bool itemSpawnsOnGround;
    public bool saveItemVariable;
    public string[] toolTips = System.Array.Empty<string>();
}

public class GrabbableObject : NetworkBehaviour
{
    private int itemSaveData;
    public Item itemProperties;
    public int scrapValue;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool scrapPersistedThroughRounds;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool heldByPlayerOnServer;
    public int floorYRot = -1;
    public Vector3 originalScale;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime;
    public bool reachedFloorTarget;
    public bool hasHitGround;

    private void Awake()
    {
        originalScale = transform.localScale;
    }

    /// <summary>
    /// This stub changes only the field; the game's version also writes the new value onto the
    /// item's scan node.
    /// </summary>
    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    public void LoadItemSaveData(int saveData) => itemSaveData = saveData;

    public int GetItemDataToSave() => itemSaveData;

    public void SetControlTipsForItem() => HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
}

public class ScanNodeProperties : MonoBehaviour
{
}

public class InteractTrigger : MonoBehaviour
{
}
