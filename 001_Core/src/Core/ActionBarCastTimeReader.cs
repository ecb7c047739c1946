namespace Core;

/// <summary>The cast time of the spell on each action bar slot, in ms (0 = instant), one slot per addon frame.</summary>
public sealed class ActionBarCastTimeReader
{
    private readonly int[] castTimes = new int[ActionBarTextureReader.SLOTS];

    /// <summary>By 0-based slot index.</summary>
    public int GetBySlotIndex(int index) => castTimes[index];

    public void Update(int[] data)
    {
        int cell = data[AddonCells.ACTION_CAST];
        int slot = cell >> 17;
        if (slot is >= 1 and <= ActionBarTextureReader.SLOTS)
            castTimes[slot - 1] = cell & 0x1FFFF;
    }

    public void Reset() => Array.Clear(castTimes);
}
