namespace SharedLib.Data;

/// <summary>The game's item classes, by their id in the item data.</summary>
public enum ItemClass
{
    Consumable = 0,
    Container = 1,
    Weapon = 2,
    Gem = 3,
    Armor = 4,
    Reagent = 5,
    Projectile = 6,
    TradeGoods = 7,
    Generic = 8,
    Recipe = 9,
    Money = 10,
    Quiver = 11,
    Quest = 12,
    KeyItem = 13,
    Permanent = 14,
    Miscellaneous = 15,
}
