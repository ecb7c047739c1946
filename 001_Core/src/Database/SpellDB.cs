using Newtonsoft.Json;
using SharedLib;

namespace Core.Database;

/// <summary>Spell ranks by id, from <c>spells.json</c> in the data folder.</summary>
public sealed class SpellDB
{
    public const string FILE = "spells.json";

    public IReadOnlyDictionary<int, Spell> Spells { get; }

    public SpellDB(DataConfig dataConfig)
    {
        var rows = JsonConvert.DeserializeObject<Spell[]>(File.ReadAllText(Path.Join(dataConfig.Root, FILE))) ?? [];
        Spells = rows.ToDictionary(s => s.Id);
    }
}
