using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using SharedLib;

namespace Core.Database;

/// <summary>
/// Icon URLs on the icon host, by texture and by spell, and the spells that use each texture.
/// Reads <c>iconnames.json</c> (texture → icon file name) and <c>spellicons.json</c> (spell id,
/// name, texture) from the data folder. The host comes from the setting <c>IconHost</c>; without
/// it the game vendor's icon host <see cref="HOST"/> is used ({0} is the region).
/// </summary>
public sealed class IconDB
{
    public const string HOST = "https://render-{0}.worldofwarcraft.com";
    public const string HOST_SETTING = "IconHost";
    public const string ICON_NAMES_FILE = "iconnames.json";
    public const string SPELL_ICONS_FILE = "spellicons.json";

    public CdnRegion Region { get; set; } = CdnRegion.EU;

    private readonly string host;
    private readonly Dictionary<int, string> iconNames;
    private readonly Dictionary<int, int> spellTexture = [];
    private readonly Dictionary<int, int[]> textureSpells;
    private readonly Dictionary<int, string[]> textureNames;
    private readonly SpellIcon[] spellIcons;

    private sealed record SpellIcon(int Id, string Name, int Texture);

    public IconDB(DataConfig dataConfig, IConfiguration configuration)
    {
        host = configuration[HOST_SETTING] is { Length: > 0 } h ? h : HOST;
        iconNames = JsonConvert.DeserializeObject<Dictionary<int, string>>(
            File.ReadAllText(Path.Join(dataConfig.Root, ICON_NAMES_FILE))) ?? [];
        spellIcons = JsonConvert.DeserializeObject<SpellIcon[]>(
            File.ReadAllText(Path.Join(dataConfig.Root, SPELL_ICONS_FILE))) ?? [];
        foreach (var s in spellIcons)
            spellTexture[s.Id] = s.Texture;
        var byTexture = spellIcons.GroupBy(s => s.Texture).ToArray();
        textureSpells = byTexture.ToDictionary(g => g.Key, g => g.Select(s => s.Id).ToArray());
        textureNames = byTexture.ToDictionary(g => g.Key, g => g.Select(s => s.Name).Distinct().ToArray());
    }

    /// <summary>URL of the icon file at one of the host's sizes (18, 36, 56).</summary>
    internal string Url(string iconName, int size)
        => string.Format(host, Region.ToString().ToLowerInvariant()) + $"/icons/{size}/{iconName}.jpg";

    public bool TryGetIconName(int texture, out string iconName)
        => iconNames.TryGetValue(texture, out iconName!);

    /// <summary>Null when the texture has no known icon name.</summary>
    public string? GetIconUrl(int texture, int size)
        => TryGetIconName(texture, out var name) ? Url(name, size) : null;

    public string? GetIconUrlForSpell(int spellId, int size)
        => spellTexture.TryGetValue(spellId, out int texture) ? GetIconUrl(texture, size) : null;

    /// <summary>Names of the spells drawn with this texture; empty when none is known.</summary>
    public string[] GetSpellNamesForDisplay(int texture)
        => textureNames.TryGetValue(texture, out var names) ? names : [];

    public int[] GetSpellIds(int texture)
        => textureSpells.TryGetValue(texture, out var ids) ? ids : [];

    public int[] GetTexturesForSpellName(string name)
        => [.. spellIcons.Where(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(s => s.Texture).Distinct()];

    /// <summary>How many spells (ranks) of this name use this texture.</summary>
    public int NameTextureCount(string name, int texture)
        => spellIcons.Count(s => s.Texture == texture && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}
