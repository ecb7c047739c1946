namespace SharedLib;

/// <summary>A spell rank: its id, name and the level that can learn it.</summary>
public readonly record struct Spell(int Id, string Name, int Level);
