namespace Core;

/// <summary>Equipment slots by the game's inventory slot id, the index into EquipmentReader.Items.</summary>
public enum InventorySlotId
{
    Ammo = 0,
    Head = 1,
    Neck = 2,
    Shoulders = 3,
    Shirt = 4,
    Chest = 5,
    Waist = 6,
    Legs = 7,
    Feet = 8,
    Wrists = 9,
    Hands = 10,
    Finger_1 = 11,
    Finger_2 = 12,
    Trinket_1 = 13,
    Trinket_2 = 14,
    Back = 15,
    MainHand = 16,
    OffHand = 17,
    Ranged = 18,
    Tabard = 19,
    Bag_0 = 20,
    Bag_1 = 21,
    Bag_2 = 22,
    Bag_3 = 23,
}
