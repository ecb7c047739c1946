namespace Core.Talents;

/// <summary>A talent the add-on reports: 1-based tab, tier and column, the ranks spent and its name.</summary>
public readonly record struct Talent(int TabNum, int TierNum, int ColumnNum, int CurrentRank, string Name);
