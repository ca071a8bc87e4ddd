// Stand-in for the game's terminal: buying charges the group's credits and queues the items for
// the dropship.
using System.Collections.Generic;
using Unity.Netcode;

public class TerminalNode
{
    public int buyItemIndex = -1;
}

public class Terminal : NetworkBehaviour
{
    public Item[] buyableItemsList = System.Array.Empty<Item>();
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int numberOfItemsInDropship;
    public int groupCredits;
    public int playerDefinedAmount = 1;

    // The local player's purchase: the node's item once per unit, if the credits cover them all.
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (node.buyItemIndex < 0 || node.buyItemIndex >= buyableItemsList.Length) return;
        int cost = buyableItemsList[node.buyItemIndex].creditsWorth * playerDefinedAmount;
        if (cost > groupCredits) return;
        groupCredits -= cost;
        for (int i = 0; i < playerDefinedAmount; i++) orderedItemsFromTerminal.Add(node.buyItemIndex);
        numberOfItemsInDropship += playerDefinedAmount;
    }

    // A client's purchase reaching the server; the dropship's count follows its queue.
    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits)
    {
        List<int> bought = new List<int>(boughtItems);
        orderedItemsFromTerminal.AddRange(bought);
        SyncGroupCreditsClientRpc(newGroupCredits, orderedItemsFromTerminal.Count);
    }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}
