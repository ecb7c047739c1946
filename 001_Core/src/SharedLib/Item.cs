using SharedLib.Data;

namespace SharedLib;

/// <summary>An item as the item database knows it; Entry 0 is an empty slot.</summary>
public sealed class Item
{
    public int Entry { get; init; }
    public string? Name { get; init; }
    /// <summary>0 poor, 1 common, 2 uncommon, 3 rare, 4 epic, 5 legendary, 6 artifact, 7 heirloom.</summary>
    public int Quality { get; init; }
    /// <summary>Vendor price in copper.</summary>
    public int SellPrice { get; init; }
    public ItemClass ClassId { get; init; }
    public int SubclassId { get; init; }
}
