// Stand-in for the game's player and HUD: the local player's camera and inventory, and the control
// tip lines.
using TMPro;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public Camera gameplayCamera;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isGrabbingObjectAnimation;
        public bool isPlayerDead;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public Behaviour cursorIcon;

        // The first slot that is empty or holds the given item; -1 when every slot is taken.
        public int FirstEmptyItemSlot(GrabbableObject except)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
                if (ItemSlots[i] == null || ItemSlots[i] == except) return i;
            return -1;
        }

        /// <summary>
        /// Picks the item up into the current slot, or the first free one; false with full hands.
        /// </summary>
        public bool GrabItem(GrabbableObject item)
        {
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : FirstEmptyItemSlot(null);
            if (slot < 0) return false;
            currentItemSlot = slot;
            ItemSlots[slot] = item;
            currentlyHeldObjectServer = item;
            item.isHeld = true;
            item.heldByPlayerOnServer = true;
            item.transform.SetParent(transform, false);
            item.transform.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
            return true;
        }

        // The held item is used up: it leaves the hand and the world.
        public void DespawnHeldObject()
        {
            GrabbableObject held = currentlyHeldObjectServer;
            if (held == null) return;
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            held.NetworkObject.Despawn(true);
        }
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TMP_Text[] controlTipLines = System.Array.Empty<TMP_Text>();

    private void Awake()
    {
        Instance = this;
    }

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        for (int i = 0; i < controlTipLines.Length; i++) controlTipLines[i].text = i < allLines.Length ? allLines[i] : string.Empty;
    }

    public void ClearControlTips() => ChangeControlTipMultiple(System.Array.Empty<string>());
}
