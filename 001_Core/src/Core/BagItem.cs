using SharedLib;

namespace Core;

/// <summary>An item in a bag slot, with the last change of its stack size.</summary>
public sealed class BagItem
{
    /// <summary>0-based index into BagReader.Bags.</summary>
    public int Bag { get; set; }
    public int Slot { get; set; }
    public Item Item { get; set; } = new();
    public int Count { get; set; }
    public int LastCount { get; set; }
    public int LastChange { get; set; }
    public DateTime LastUpdated { get; set; }
    public bool IsLocked { get; set; }
}
