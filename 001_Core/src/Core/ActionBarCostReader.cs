namespace Core;

/// <summary>The game's power types.</summary>
public enum PowerType
{
    Mana = 0,
    Rage = 1,
    Focus = 2,
    Energy = 3,
}

/// <summary>One cost of the spell on an action bar slot.</summary>
public readonly record struct ActionBarCost(PowerType PowerType, int Cost);

/// <summary>Up to four costs per action bar slot, one cost per addon frame.</summary>
public sealed class ActionBarCostReader
{
    public const int COSTS_PER_SLOT = 4;

    public static readonly ActionBarCost DefaultCost = new(PowerType.Mana, 0);

    /// <summary>Slot s, cost k at (s - 1) * 4 + k.</summary>
    public ActionBarCost[] Costs { get; } = Enumerable.Repeat(DefaultCost, ActionBarTextureReader.SLOTS * COSTS_PER_SLOT).ToArray();

    public void Update(int[] data)
    {
        int cell = data[AddonCells.ACTION_COST];
        int slot = cell >> 8, index = (cell >> 4) & 0xF;
        if (slot is < 1 or > ActionBarTextureReader.SLOTS || index >= COSTS_PER_SLOT) return;
        Costs[(slot - 1) * COSTS_PER_SLOT + index] = new ActionBarCost((PowerType)(cell & 0xF), data[AddonCells.ACTION_COST_VALUE]);
    }

    public void Reset() => Array.Fill(Costs, DefaultCost);
}
