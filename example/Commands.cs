/*
 * Runs typed console lines one at a time against the shared Ship and returns the text to print.
 * Run splits a line into words, picks the command by the first word, and turns bad numbers and
 * missing words into a "bad command" reply. Most commands change game objects directly: round
 * flags, the terminal, the player's camera and the cupboard. Show reads those same objects back
 * into a report of the phase, the purchases, every cupboard slot, the highlight and the HUD. Aim
 * stores the slot the camera points at, and grab reads that stored slot, so aim has to come before
 * grab. The caller reads WaitSeconds and Quit after each Run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using GameNetcodeStuff;
using SelfSortingStorage.Cupboard;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// The host's typed commands, one a line; each returns what it prints. "wait" is left to the frame
/// loop, which reads it through WaitSeconds.
/// </summary>
internal sealed class Commands
{
    readonly Ship ship;
    readonly IReadOnlyList<BaseUnityPlugin> plugins;
    /// <summary>
    /// The slot last aimed at, or -1 before any aim and after aiming away; grab takes its item from
    /// this slot.
    /// </summary>
    int aimedSlot = -1;

    internal Commands(Ship ship, IReadOnlyList<BaseUnityPlugin> plugins)
    {
        this.ship = ship;
        this.plugins = plugins;
    }

    /// <summary>
    /// Every non-empty line resets this to zero, so it is above zero only right after a wait line;
    /// "wait 2.5" leaves 2.5.
    /// </summary>
    internal float WaitSeconds { get; private set; }
    /// <summary>
    /// Set by quit and never cleared.
    /// </summary>
    internal bool Quit { get; private set; }

    internal string Run(string line)
    {
        // A word is either a double-quoted run, kept without its quotes and with its spaces, or a
        // run of non-space characters: set General "Max stack" 5 gives set, General, Max stack, 5.
        List<string> words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
        if (words.Count == 0) return string.Empty;
        // The quotes are gone by this point and the words are joined with single spaces, so "moon
        // Foo" and "moon Foo" both give Foo.
        string rest = string.Join(" ", words.Skip(1));
        WaitSeconds = 0f;
        try
        {
            switch (words[0])
            {
                case "wait":
                    // Parsed with the invariant culture, so the decimal separator is always a dot;
                    // an empty or non-numeric rest throws FormatException, which the catch below
                    // reports.
                    WaitSeconds = float.Parse(rest, CultureInfo.InvariantCulture);
                    return string.Empty;
                case "quit":
                    Quit = true;
                    return string.Empty;
                case "show":
                    return Show();
                case "set":
                    // When the line has fewer than three words, words[1] or words[2] throws
                    // ArgumentOutOfRangeException, and the catch turns that into a reply.
                    return Set(words[1], words[2], string.Join(" ", words.Skip(3)));
                case "phase":
                    return Phase(rest);
                case "moon":
                    ship.Round.currentLevel.PlanetName = rest;
                    return "moon " + rest;
                case "buy":
                    // The amount is the optional third word, or one when it is absent; it is
                    // written to the terminal before the purchase node is loaded.
                    ship.Terminal.playerDefinedAmount = words.Count > 2 ? int.Parse(words[2]) : 1;
                    ship.Terminal.LoadNewNodeIfAffordable(new TerminalNode { buyItemIndex = int.Parse(words[1]) });
                    return Purchases();
                case "buy-rpc":
                    int[] indices = words.Skip(1).Select(int.Parse).ToArray();
                    // Indices outside the buyable list add nothing to the cost but are still sent.
                    // For example, "buy-rpc 0 0" with item 0 worth 15 gives a cost of 30, and the
                    // RPC receives groupCredits minus 30.
                    int cost = indices.Where(i => i >= 0 && i < ship.Terminal.buyableItemsList.Length).Sum(i => ship.Terminal.buyableItemsList[i].creditsWorth);
                    ship.Terminal.BuyItemsServerRpc(indices, ship.Terminal.groupCredits - cost);
                    return Purchases();
                case "aim":
                    return Aim(rest == "none" ? -1 : int.Parse(rest));
                case "press":
                    InputSystem.QueueKeyPress(rest == "left" ? "<Keyboard>/leftBracket" : "<Keyboard>/rightBracket");
                    return "pressed " + rest;
                case "hold":
                    return Hold(rest);
                case "grab":
                    // Nothing is grabbed unless aim chose a slot and that slot holds an unheld
                    // real item.
                    GrabbableObject lent = aimedSlot < 0 ? null : RealItem(aimedSlot);
                    return lent != null && ship.Player.GrabItem(lent) ? "holding " + lent.itemProperties.itemName : "nothing to grab";
                case "store":
                    return ship.Cupboard.StoreHeldItem(ship.Player) ? "stored" : "refused";
                case "scrap":
                    return $"scrap: {ship.Round.GetValueOfAllScrap(true, false)} in all, {ship.Round.GetValueOfAllScrap(true, true)} new";
                case "wipe":
                    return Wipe();
                case "save":
                    GameNetworkManager.Instance.SaveItemsInShip();
                    return "saved";
                case "load":
                    ship.Round.LoadShipGrabbableItems();
                    return "loaded";
                default:
                    return "unknown command: " + words[0];
            }
        }
        catch (Exception e) when (e is FormatException or ArgumentOutOfRangeException or KeyNotFoundException)
        {
            // Only these three exception types become a reply; an exception of any other type
            // thrown by a command still reaches the caller of Run.
            return "bad command: " + e.Message;
        }
    }

    string Set(string section, string key, string value)
    {
        // Plugins are tried in list order, and the first whose config has [section] key takes the
        // value. A value that does not parse throws out to the catch in Run rather than to the
        // next plugin.
        foreach (BaseUnityPlugin plugin in plugins)
        {
            try
            {
                plugin.Config[section, key].SetSerializedValue(value);
                return $"[{section}] {key} = {value}";
            }
            catch (KeyNotFoundException)
            {
                // The setting belongs to the other plugin.
            }
        }
        return $"no setting [{section}] {key}";
    }

    string Phase(string phase)
    {
        StartOfRound round = ship.Round;
        // Only these four names are accepted; any other name leaves every flag unchanged.
        if (phase is not ("orbit" or "descend" or "landed" or "leaving")) return "phases: orbit, descend, landed, leaving";
        // The three flags are always set together, and descend is the state with all of them
        // false. Show reads them back in the order orbit, leaving, landed, descend, so each name
        // set here reads back unchanged.
        round.inShipPhase = phase == "orbit";
        round.shipHasLanded = phase == "landed";
        round.shipIsLeaving = phase == "leaving";
        return "phase " + phase;
    }

    string Purchases()
    {
        Terminal terminal = ship.Terminal;
        return $"credits {terminal.groupCredits}; dropship [{string.Join(", ", terminal.orderedItemsFromTerminal)}], count {terminal.numberOfItemsInDropship}";
    }

    // The player stands in front of the slot and looks at it, or turns away from the cupboard.
    string Aim(int slot)
    {
        Transform camera = ship.Player.gameplayCamera.transform;
        // A negative slot, such as the -1 from "aim none", or a slot past the last place clears
        // the aimed slot and turns the camera away.
        if (slot < 0 || slot >= ship.Cupboard.placePositions.Length)
        {
            aimedSlot = -1;
            // The camera goes 1.6 above the elevator's origin and faces world -Z.
            camera.SetPositionAndRotation(ship.Round.elevatorTransform.position + new Vector3(0f, 1.6f, 0f), Quaternion.LookRotation(-Vector3.forward));
            return "looking away";
        }
        aimedSlot = slot;
        // The eye sits 0.1 above and 1.3 behind (along -Z) a point 0.05 above the place, and looks
        // at that point. A place at (2, 1, 0) puts the eye at (2, 1.15, -1.3), looking forward and
        // slightly down.
        Vector3 target = ship.Cupboard.placePositions[slot].position + new Vector3(0f, 0.05f, 0f);
        Vector3 eye = target + new Vector3(0f, 0.1f, -1.3f);
        camera.SetPositionAndRotation(eye, Quaternion.LookRotation(target - eye));
        return "aiming at slot " + slot;
    }

    string Hold(string name)
    {
        // The name is matched without regard to case, and the first matching item wins.
        Item item = ship.Items.Find(i => string.Equals(i.itemName, name, StringComparison.OrdinalIgnoreCase));
        if (item == null) return "no item named " + name;
        // A negative first empty slot counts as full hands, and then nothing is spawned.
        if (ship.Player.FirstEmptyItemSlot(null) < 0) return "hands full";
        GameObject copy = Object.Instantiate(item.spawnPrefab, ship.Player.transform.position, Quaternion.identity, ship.Round.elevatorTransform);
        GrabbableObject grabbable = copy.GetComponent<GrabbableObject>();
        grabbable.isInShipRoom = true;
        grabbable.isInElevator = true;
        // Random.Range with integers excludes its upper bound, hence the +1: minValue 10 and
        // maxValue 20 give a value from 10 to 20. An item that is not scrap keeps whatever
        // scrapValue its prefab carries.
        if (item.isScrap) grabbable.SetScrapValue(UnityEngine.Random.Range(item.minValue, item.maxValue + 1));
        copy.GetComponent<NetworkObject>().Spawn();
        ship.Player.GrabItem(grabbable);
        return $"holding {item.itemName} (value {grabbable.scrapValue})";
    }

    // Every player dies, the round ends with the game's sweep, and the players are back.
    string Wipe()
    {
        // The sweep reads allPlayersDead to decide whether the ship's scrap goes too, so the flag
        // has to be true while it runs; both flags are cleared again afterwards.
        ship.Round.allPlayersDead = true;
        ship.Player.isPlayerDead = true;
        RoundManager.Instance.DespawnPropsAtEndOfRound(false);
        ship.Round.allPlayersDead = false;
        ship.Player.isPlayerDead = false;
        return "the round ended with every player dead";
    }

    GrabbableObject RealItem(int slot)
    {
        Transform place = ship.Cupboard.placePositions[slot];
        // Returns the first child, in child order, that has a GrabbableObject which is not held.
        // Other children and held items are skipped, and null comes back when no child qualifies.
        return Enumerable.Range(0, place.childCount).Select(i => place.GetChild(i).GetComponent<GrabbableObject>()).FirstOrDefault(g => g != null && !g.isHeld);
    }

    internal string Show()
    {
        StringBuilder text = new StringBuilder();
        StartOfRound round = ship.Round;
        string phase = round.inShipPhase ? "orbit" : round.shipIsLeaving ? "leaving" : round.shipHasLanded ? "landed" : "descend";
        NetworkManager network = ship.Network;
        text.AppendLine($"{(network.IsServer ? $"host, {network.ConnectedClientsIds.Count} connected" : $"client {network.LocalClientId}")}; phase {phase}, moon {round.currentLevel.PlanetName}; {Purchases()}");
        SmartCupboard cupboard = ship.Cupboard;
        for (int slot = 0; slot < cupboard.placePositions.Length; slot++)
        {
            // The memory is a grid of rows of Ship.Columns entries, with slot / Columns as the row
            // and slot % Columns as the column; with four columns, slot 6 reads row 1, column 2.
            SmartMemory.Data data = cupboard.memory.ItemList[slot / Ship.Columns][slot % Ship.Columns];
            text.Append($"slot {slot}: ");
            text.Append(data.IsValid() ? $"{data.Id} x{data.Quantity} values [{string.Join(", ", data.Values)}]" : "no data");
            text.Append($"; label \"{cupboard.quantitiesTexts[slot].text}\"; {StandIn(cupboard.placePositions[slot])}");
            GrabbableObject real = RealItem(slot);
            if (real != null)
            {
                // Renderers on inactive children count too, and one enabled renderer is enough for
                // the item to read as visible.
                bool visible = real.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled);
                // The item is marked lent when the cupboard's placedItems holds it as a value.
                text.Append($"; real {real.itemProperties.itemName} {(visible ? "visible" : "hidden")}{(cupboard.placedItems.ContainsValue(real) ? ", lent" : string.Empty)}");
            }
            text.AppendLine();
        }
        text.AppendLine("highlight: " + Highlight());
        string[] tips = HUDManager.Instance != null ? HUDManager.Instance.controlTipLines.Select(l => l.text).Where(t => t.Length > 0).ToArray() : Array.Empty<string>();
        text.AppendLine("tips: " + (tips.Length > 0 ? string.Join(" | ", tips) : "none"));
        text.AppendLine("crosshair: " + (GUI.drawnRects.Count > 0 ? "drawn" : "not drawn"));
        text.AppendLine("last sound: " + (AudioSource.lastPlayedClip != null ? AudioSource.lastPlayedClip.name : "none"));
        GrabbableObject held = ship.Player.currentlyHeldObjectServer;
        text.Append("held: " + (held != null ? held.itemProperties.itemName : "nothing"));
        return text.ToString();
    }

    // What the plugin shows on a place: its model stand-in or its text label.
    static string StandIn(Transform place)
    {
        for (int i = 0; i < place.childCount; i++)
        {
            Transform child = place.GetChild(i);
            // All children are searched for an active text label before any model is looked at. A
            // label therefore wins over a model even when the model comes earlier, and an inactive
            // label is passed over.
            if (child.name == "SSSPLUS_StandInText" && child.gameObject.activeSelf)
            {
                TMPro.TextMeshPro label = child.GetComponent<TMPro.TextMeshPro>();
                // The label counts as outlined blue only when the blue channel of outlineColor is
                // exactly 255.
                return $"stand-in text \"{label.text}\"{(label.outlineColor.b == 255 ? " outlined blue" : string.Empty)}";
            }
        }
        for (int i = 0; i < place.childCount; i++)
        {
            Transform root = place.GetChild(i);
            if (!root.name.StartsWith("SSSPLUS_StandIn_")) continue;
            MeshRenderer[] parts = root.GetComponentsInChildren<MeshRenderer>(true);
            int visible = parts.Count(p => p.enabled);
            // Only the first model root is reported. An inactive root reads as handed over, an
            // active one with no enabled mesh renderer as pending, and any other as shown.
            string state = !root.gameObject.activeSelf ? "handed over" : visible == 0 ? "pending" : "shown";
            return $"stand-in model {state}, {visible}/{parts.Length} parts visible, at {root.localPosition.ToString("F3")} turned {root.localEulerAngles.ToString("F1")}";
        }
        return "no stand-in";
    }

    // The slot whose real item the drawn highlight box is centred on.
    string Highlight()
    {
        LineRenderer box = Object.FindObjectsOfType<LineRenderer>().FirstOrDefault(l => l.enabled && l.name == "SSSPLUS_HoverBox");
        if (box == null) return "none";
        // The box's centre is the mean of its line points: corners (0,0,0), (2,0,0), (2,1,0) and
        // (0,1,0) give (1, 0.5, 0).
        Vector3 center = Enumerable.Range(0, box.positionCount).Aggregate(Vector3.zero, (sum, i) => sum + box.GetPosition(i)) / box.positionCount;
        // Only slots holding a real item are candidates, and the slot whose item lies nearest the
        // centre wins. OrderBy is stable, so a tie goes to the lower slot.
        int nearest = Enumerable.Range(0, ship.Cupboard.placePositions.Length).Where(i => RealItem(i) != null)
            .OrderBy(i => Vector3.Distance(RealItem(i).transform.position, center)).First();
        return "slot " + nearest;
    }
}
