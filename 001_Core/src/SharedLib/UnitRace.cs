namespace SharedLib;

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

public enum Faction
{
    None,
    Alliance,
    Horde,
}
