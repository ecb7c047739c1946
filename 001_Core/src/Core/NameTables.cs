using Newtonsoft.Json;

namespace Core;

/// <summary>A name table (English → Russian) read once from a file in the data folder.</summary>
internal static class NameTable
{
    public static Dictionary<string, string> Load(string file)
    {
        var path = Path.Join(DataConfig.DefaultRoot(), file);
        return File.Exists(path)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
            : [];
    }
}

/// <summary>Russian names of creatures the guide names in English (<c>creature_names_ru.json</c>).</summary>
public static class LocalizedCreatureNames
{
    public const string FILE = "creature_names_ru.json";
    private static readonly Lazy<Dictionary<string, string>> names = new(() => NameTable.Load(FILE));

    /// <summary>The Russian name, or null when the table has none.</summary>
    public static string? Translate(string name) => names.Value.GetValueOrDefault(name);
}

/// <summary>Russian zone names by English name (<c>zone_names_ru.json</c>).</summary>
public static class ZoneNamesRu
{
    public const string FILE = "zone_names_ru.json";
    private static readonly Lazy<Dictionary<string, string>> names = new(() => NameTable.Load(FILE));

    /// <summary>The Russian name; a zone missing from the table keeps its English name.</summary>
    public static string Ru(string englishZone) => names.Value.GetValueOrDefault(englishZone, englishZone);
}
