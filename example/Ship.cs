using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using SelfSortingStorage.Cupboard;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// The host's scene: the ship with its floor, the Smart Cupboard (two rows of three places, a
/// quantity label in front of each and its trigger), the terminal and its shop, the round, the HUD
/// and the local player with a camera. Host and client build it the same way.
/// </summary>
internal sealed class Ship : IDisposable
{
    internal const int Rows = 2;
    internal const int Columns = 3;

    // The layer that the game's floor and furniture use, one that the plugin's placement checks see.
    const int RoomLayer = 8;

    readonly List<GameObject> roots = new List<GameObject>();

    internal NetworkManager Network { get; }
    internal StartOfRound Round { get; }
    internal Terminal Terminal { get; }
    internal SmartCupboard Cupboard { get; }
    internal PlayerControllerB Player { get; }
    internal List<Item> Items => Round.allItemsList.itemsList;

    internal Ship()
    {
        Network = Root("NetworkManager").AddComponent<NetworkManager>();

        GameObject ship = Root("Ship");
        GameObject floor = Child(ship, "Floor", Vector3.zero);
        floor.layer = RoomLayer;
        BoxCollider floorBox = floor.AddComponent<BoxCollider>();
        floorBox.center = new Vector3(0f, -0.1f, 0f);
        floorBox.size = new Vector3(12f, 0.2f, 12f);

        GameObject round = Root("StartOfRound");
        round.AddComponent<NetworkObject>();
        Round = round.AddComponent<StartOfRound>();
        Round.elevatorTransform = ship.transform;
        Round.currentLevel.PlanetName = "71 Gordion";
        round.AddComponent<RoundManager>();
        GameNetworkManager game = round.AddComponent<GameNetworkManager>();
        HUDManager hud = round.AddComponent<HUDManager>();
        hud.controlTipLines = Enumerable.Range(0, 4).Select(i => (TMP_Text)Child(round, "ControlTip" + i, Vector3.zero).AddComponent<TextMeshPro>()).ToArray();

        Items.Add(MakeItem("Flashlight", new Vector3(0.1f, 0.3f, 0.1f), credits: 15));
        Items.Add(MakeItem("Shovel", new Vector3(0.2f, 0.8f, 0.06f), credits: 30));
        Items.Add(MakeItem("Gold bar", new Vector3(0.25f, 0.1f, 0.12f), credits: 40, minValue: 40, maxValue: 80));
        Items.Add(MakeItem("Stop sign", new Vector3(0.3f, 0.4f, 0.05f), minValue: 20, maxValue: 40, lod: true));
        Items.Add(MakeItem("Brass bell", new Vector3(0.2f, 0.25f, 0.2f), minValue: 48, maxValue: 80));
        Items.Add(MakeItem("Airhorn", new Vector3(0.12f, 0.2f, 0.25f), minValue: 52, maxValue: 72, saves: true));
        Items.Add(MakeItem("Key", new Vector3(0.05f, 0.1f, 0.02f), credits: 3));
        Items.Add(MakeItem("Clipboard", new Vector3(0.25f, 0.35f, 0.03f), meshless: true));

        GameObject cupboard = Child(ship, "Cupboard", new Vector3(0f, 0f, 2f));
        cupboard.layer = RoomLayer;
        cupboard.AddComponent<NetworkObject>();
        Cupboard = cupboard.AddComponent<SmartCupboard>();
        BoxCollider body = cupboard.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 1f, 0.1f);
        body.size = new Vector3(1.8f, 2f, 0.6f);
        Cupboard.memory = new SmartMemory(Rows, Columns);
        Cupboard.placePositions = new Transform[Rows * Columns];
        Cupboard.quantitiesTexts = new TMP_Text[Rows * Columns];
        // Row 0 is the bottom shelf; a place's Z axis points up, and its label stands in front of it.
        for (int slot = 0; slot < Rows * Columns; slot++)
        {
            Vector3 place = new Vector3(-0.5f + 0.5f * (slot % Columns), 0.8f + 0.5f * (slot / Columns), -0.1f);
            Transform placeTransform = Child(cupboard, "Place" + slot, place).transform;
            placeTransform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            Cupboard.placePositions[slot] = placeTransform;
            Cupboard.quantitiesTexts[slot] = Child(cupboard, "Quantity" + slot, place + new Vector3(0f, -0.12f, -0.25f)).AddComponent<TextMeshPro>();
        }
        GameObject trigger = Child(cupboard, "Trigger", Vector3.zero);
        Cupboard.triggerScript = trigger.AddComponent<InteractTrigger>();
        BoxCollider triggerBox = trigger.AddComponent<BoxCollider>();
        triggerBox.isTrigger = true;
        triggerBox.center = new Vector3(0f, 1f, -0.5f);
        triggerBox.size = new Vector3(1.8f, 2f, 0.4f);

        GameObject terminal = Child(ship, "Terminal", new Vector3(3f, 0f, 0f));
        terminal.AddComponent<NetworkObject>();
        Terminal = terminal.AddComponent<Terminal>();
        Terminal.buyableItemsList = Items.Take(3).ToArray();
        Terminal.groupCredits = 1000;

        GameObject player = Child(ship, "Player", Vector3.zero);
        Player = player.AddComponent<PlayerControllerB>();
        Player.gameplayCamera = Child(player, "Camera", new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
        game.localPlayerController = Player;
        // The game locks the cursor while a player is in play.
        Cursor.lockState = CursorLockMode.Locked;
    }

    // Starts the network: a host listens on the port (0 takes a free one); a client connects to it.
    internal bool Start(bool host, int port)
    {
        Network.Port = port;
        return host ? Network.StartHost() : Network.StartClient();
    }

    GameObject Root(string name)
    {
        GameObject root = new GameObject(name);
        roots.Add(root);
        return root;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    /// <summary>
    /// An item whose prefab is a box: its collider and a box mesh of the same size, a scan node, and
    /// optionally a coarser second level of detail, or no mesh at all.
    /// </summary>
    Item MakeItem(string name, Vector3 size, int credits = 0, int minValue = 0, int maxValue = 0, bool lod = false, bool saves = false,
        bool meshless = false)
    {
        GameObject prefab = Root(name);
        prefab.isPrefabAsset = true;
        prefab.AddComponent<NetworkObject>();
        GrabbableObject grabbable = prefab.AddComponent<GrabbableObject>();
        prefab.AddComponent<BoxCollider>().size = size;
        Child(prefab, "ScanNode", Vector3.zero).AddComponent<ScanNodeProperties>();
        if (!meshless)
        {
            MeshRenderer detailed = BoxModel(prefab, "Model", size);
            if (lod)
            {
                MeshRenderer coarse = BoxModel(prefab, "ModelLOD1", size * 0.98f);
                prefab.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, new Renderer[] { detailed }), new LOD(0.1f, new Renderer[] { coarse }) });
            }
        }
        Item item = new Item
        {
            itemName = name,
            spawnPrefab = prefab,
            creditsWorth = credits,
            isScrap = maxValue > 0,
            minValue = minValue,
            maxValue = maxValue,
            verticalOffset = size.y / 2f,
            dropSFX = new AudioClip { name = name + " drop" },
            saveItemVariable = saves,
            toolTips = new[] { "Drop " + name + " : [G]" }
        };
        grabbable.itemProperties = item;
        Network.AddNetworkPrefab(prefab);
        return item;
    }

    static MeshRenderer BoxModel(GameObject prefab, string name, Vector3 size)
    {
        GameObject model = Child(prefab, name, Vector3.zero);
        Vector3 e = size * 0.5f;
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh
        {
            vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)).ToArray()
        };
        MeshRenderer renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")) };
        return renderer;
    }

    public void Dispose()
    {
        Network.Shutdown();
        foreach (GameObject root in roots) Object.Destroy(root);
    }
}
