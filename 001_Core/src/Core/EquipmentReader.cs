using Core.Database;
using SharedLib;

namespace Core;

/// <summary>The worn items by inventory slot, one slot per addon frame.</summary>
public sealed class EquipmentReader(ItemDB itemDB)
{
    public const int SLOTS = (int)InventorySlotId.Bag_3 + 1;

    private static readonly Item Empty = new();

    /// <summary>By <see cref="InventorySlotId"/>; an empty slot holds an item with Entry 0.</summary>
    public Item[] Items { get; } = Enumerable.Repeat(Empty, SLOTS).ToArray();

    public event EventHandler<(int Slot, int Entry)>? OnEquipmentChanged;

    public void Update(int[] data)
    {
        int slot = data[AddonCells.EQUIP_SLOT];
        int entry = data[AddonCells.EQUIP_ITEM];
        if (slot >= SLOTS || Items[slot].Entry == entry) return;
        Items[slot] = entry == 0 ? Empty
            : itemDB.Items.TryGetValue(entry, out Item? item) ? item : new Item { Entry = entry };
        OnEquipmentChanged?.Invoke(this, (slot, entry));
    }

    public void Reset() => Array.Fill(Items, Empty);
}
