using Core.Database;
using SharedLib;

namespace Core;

/// <summary>The bags and their contents, one bag and one bag slot per addon frame.</summary>
public sealed class BagReader(ItemDB itemDB)
{
    public const int BAGS = 5;

    public Bag[] Bags { get; } = Enumerable.Range(0, BAGS).Select(_ => new Bag()).ToArray();

    /// <summary>Filled slots; slots are numbered from 1 as the game does.</summary>
    public List<BagItem> BagItems { get; } = [];

    public event Action? DataChanged;

    public int SlotCount => Bags.Sum(b => b.SlotCount);

    public int BagMaxSlot() => Bags.Max(b => b.SlotCount);

    public bool BagsFull() => SlotCount > 0 && BagItems.Count >= SlotCount;

    public int ItemCount(int itemId) => BagItems.Where(b => b.Item.Entry == itemId).Sum(b => b.Count);

    public bool HasItem(int itemId) => ItemCount(itemId) > 0;

    public void Update(int[] data)
    {
        bool changed = UpdateBag(data[AddonCells.BAG], data[AddonCells.BAG_ITEM_ID]);
        changed |= UpdateSlot(data[AddonCells.BAG_SLOT], data[AddonCells.BAG_SLOT_ITEM]);
        if (changed)
            DataChanged?.Invoke();
    }

    private bool UpdateBag(int cell, int itemId)
    {
        int index = cell >> 16;
        if (index >= BAGS) return false;
        Bag bag = Bags[index];
        int slots = (cell >> 8) & 0xFF;
        BagType type = (BagType)(cell & 0xFF);
        if (bag.SlotCount == slots && bag.BagType == type && (bag.Item?.Entry ?? 0) == itemId) return false;
        bag.SlotCount = slots;
        bag.BagType = type;
        bag.Item = itemId == 0 ? null : ItemOf(itemId);
        bag.FreeSlot = slots - BagItems.Count(b => b.Bag == index);
        return true;
    }

    private bool UpdateSlot(int cell, int itemId)
    {
        int bag = cell >> 16, slot = (cell >> 8) & 0xFF, count = cell & 0xFF;
        if (bag >= BAGS || slot == 0) return false;
        int at = BagItems.FindIndex(b => b.Bag == bag && b.Slot == slot);
        if (itemId == 0)
        {
            if (at < 0) return false;
            BagItems.RemoveAt(at);
        }
        else if (at < 0)
            BagItems.Add(New(bag, slot, itemId, count));
        else if (BagItems[at].Item.Entry != itemId)
            BagItems[at] = New(bag, slot, itemId, count);
        else if (BagItems[at].Count != count)
        {
            BagItem item = BagItems[at];
            item.LastCount = item.Count;
            item.LastChange = count - item.Count;
            item.Count = count;
            item.LastUpdated = DateTime.UtcNow;
        }
        else
            return false;
        Bags[bag].FreeSlot = Bags[bag].SlotCount - BagItems.Count(b => b.Bag == bag);
        return true;
    }

    private BagItem New(int bag, int slot, int itemId, int count)
        => new() { Bag = bag, Slot = slot, Item = ItemOf(itemId), Count = count, LastCount = count, LastUpdated = DateTime.UtcNow };

    private Item ItemOf(int itemId)
        => itemDB.Items.TryGetValue(itemId, out Item? item) ? item : new Item { Entry = itemId };

    public void Reset()
    {
        BagItems.Clear();
        foreach (Bag bag in Bags)
        {
            bag.Item = null;
            bag.SlotCount = 0;
            bag.FreeSlot = 0;
        }
    }
}
