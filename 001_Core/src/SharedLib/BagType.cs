namespace SharedLib;

/// <summary>What a bag may hold, from the bag item's subclass.</summary>
public enum BagType
{
    Unspecified = 0,
    SoulBag = 1,
    HerbBag = 2,
    EnchantingBag = 3,
    EngineeringBag = 4,
    Quiver = 5,
    AmmoPouch = 6,
}
