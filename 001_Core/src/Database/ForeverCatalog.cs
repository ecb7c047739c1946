using Newtonsoft.Json;

namespace Core.Database;

/// <summary>
/// The spells of the Forever client, which does not let add-ons read the spellbook: each spell's
/// id, client name, English name and icons, and the spells on the client's preset action slots.
/// Read from <c>forever_catalog.json</c> in the data folder.
/// </summary>
public sealed class ForeverCatalog
{
    public const string FILE = "forever_catalog.json";

    public sealed record Entry(int Id, string Name, string En, int[] Icons);

    private sealed record Data(Entry[] Spells, Dictionary<int, int> Slots);

    private readonly Dictionary<int, Entry> spells;
    private readonly Dictionary<int, int> slots;

    public ForeverCatalog(DataConfig dataConfig)
    {
        var data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(Path.Join(dataConfig.Root, FILE)));
        spells = data?.Spells?.ToDictionary(s => s.Id) ?? [];
        slots = data?.Slots ?? [];
    }

    /// <summary>The spell on action slot 1..120.</summary>
    public bool TryGetSlotSpell(int slot, out int spellId) => slots.TryGetValue(slot, out spellId);

    public bool TryGetSpell(int spellId, out Entry? entry) => spells.TryGetValue(spellId, out entry);

    /// <summary>Icons of the spells with this English name, without repeats.</summary>
    public int[] IconsForEnglishName(string name)
        => [.. spells.Values.Where(s => s.En.Equals(name, StringComparison.OrdinalIgnoreCase)).SelectMany(s => s.Icons).Distinct()];
}
