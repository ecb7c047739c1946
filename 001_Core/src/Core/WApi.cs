namespace Core;

/// <summary>Links to the public game database: the id is appended to the prefix.</summary>
public sealed class WApi
{
    public string SpellId => "https://www.wowhead.com/classic/spell=";
    public string ItemId => "https://www.wowhead.com/classic/item=";
}
