namespace SharedLib;

/// <summary>The player's faction; ToString gives the names the add-on and the data files use.</summary>
public enum Faction
{
    None,
    Alliance,
    Horde,
}
