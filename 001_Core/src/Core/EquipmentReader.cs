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

    /// <summary>Gathering professions' ranks, one per addon frame (<see cref="AddonCells.SKILL"/>); 0 = not learnt.</summary>
    public int MiningSkill { get; private set; }
    public int HerbalismSkill { get; private set; }
    public int FishingSkill { get; private set; }
    public int SkinningSkill { get; private set; }

    /// <summary>The fishing outfit is in the bags, ready to put on.</summary>
    public bool FishingGearAvailable { get; private set; }

    /// <summary>The fishing food in the bags (item id); 0 = none.</summary>
    public int FishingFood { get; private set; }

    public void Update(int[] data)
    {
        FishingGearAvailable = (data[AddonCells.FISHING] & 1 << 23) != 0;
        FishingFood = data[AddonCells.FISHING] & 0x7FFFFF;

        int skill = data[AddonCells.SKILL];
        int rank = skill & 0xFFFF;
        switch (skill >> 16)
        {
            case 1: MiningSkill = rank; break;
            case 2: HerbalismSkill = rank; break;
            case 3: FishingSkill = rank; break;
            case 4: SkinningSkill = rank; break;
        }

        int slot = data[AddonCells.EQUIP_SLOT];
        int entry = data[AddonCells.EQUIP_ITEM];
        if (slot >= SLOTS || Items[slot].Entry == entry) return;
        Items[slot] = entry == 0 ? Empty
            : itemDB.Items.TryGetValue(entry, out Item? item) ? item : new Item { Entry = entry };
        OnEquipmentChanged?.Invoke(this, (slot, entry));
    }

    public void Reset()
    {
        Array.Fill(Items, Empty);
        MiningSkill = HerbalismSkill = FishingSkill = SkinningSkill = 0;
    }
}
