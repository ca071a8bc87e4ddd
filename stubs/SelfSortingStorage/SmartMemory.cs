// Stand-in for the Smart Cupboard mod's memory: rows of slots, each holding a stack of one kind of
// item as data, one value, save and state per unit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelfSortingStorage.Cupboard;

public class SmartMemory
{
    // Modded items by id; the base game's items are found in the round's item list instead.
    public static readonly Dictionary<string, Item> CacheItems = new Dictionary<string, Item>();
    public List<List<Data>> ItemList = new List<List<Data>>();
    public int Size;

    public SmartMemory(int rows, int columns)
    {
        for (int row = 0; row < rows; row++) ItemList.Add(Enumerable.Range(0, columns).Select(_ => new Data()).ToList());
    }

    public bool IsFull() => Size >= ItemList.Sum(row => row.Count);

    /// <summary>
    /// Adds the units to the stack of the same id, or else (unless only stacking is allowed) puts
    /// them in the first empty slot; insertedAt is the slot used, and the result tells whether it was
    /// new. Throws when there is no room.
    /// </summary>
    public bool StoreData(Data data, ref int insertedAt, bool stackOnly)
    {
        List<Data> slots = ItemList.SelectMany(row => row).ToList();
        int index = slots.FindIndex(slot => slot.IsValid() && slot.Id == data.Id);
        if (index >= 0)
        {
            Data stack = slots[index];
            stack.Values.AddRange(data.Values);
            stack.Saves.AddRange(data.Saves);
            stack.States.AddRange(data.States);
            stack.Quantity += data.Quantity;
            insertedAt = index;
            return false;
        }
        index = stackOnly ? -1 : slots.FindIndex(slot => !slot.IsValid());
        if (index < 0) throw new InvalidOperationException("The Smart Cupboard has no room for " + data.Id + ".");
        int rowLength = ItemList[0].Count;
        ItemList[index / rowLength][index % rowLength] = data;
        Size++;
        insertedAt = index;
        return true;
    }

    public class Data
    {
        public string Id = string.Empty;
        public List<int> Values = new List<int>();
        public List<int> Saves = new List<int>();
        public List<bool> States = new List<bool>();
        public int Quantity;

        public Data()
        {
        }

        public Data(GrabbableObject item)
        {
            Id = Effects.VanillaDomain + "/" + item.itemProperties.itemName;
            Values.Add(item.scrapValue);
            Saves.Add(item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0);
            States.Add(item.scrapPersistedThroughRounds);
            Quantity = 1;
        }

        public bool IsValid() => !string.IsNullOrEmpty(Id);
    }
}
