namespace SharedLib;

/// <summary>
/// One talent of a tree: 0-based tier and column, and the spell id of each rank ([0] is rank 1).
/// A struct, so a missing cell is <c>default</c> with no spells.
/// </summary>
public readonly record struct TalentTreeElement(int TierID, int ColumnIndex, int[] SpellIds);
