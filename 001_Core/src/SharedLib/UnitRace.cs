namespace SharedLib;

/// <summary>Character races by the game's race id.</summary>
public enum UnitRace
{
    None,
    Human,
    Orc,
    Dwarf,
    NightElf,
    Undead,
    Tauren,
    Gnome,
    Troll,
}
