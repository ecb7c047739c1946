namespace Core;

/// <summary>What the leveling run sells to a vendor; any mix of them.</summary>
[Flags]
public enum SaleCategory
{
    None = 0,
    Graypoor = 1,
    WhiteEquipment = 2,
    GreenEquipment = 4,
    GreenUnbound = 8,
    ExtraFood = 16,
}
