using Newtonsoft.Json;
using SharedLib;

namespace Core.Database;

/// <summary>Items by entry, with their icons, from <c>items.json</c> in the data folder.</summary>
public sealed class ItemDB
{
    public const string FILE = "items.json";

    public IReadOnlyDictionary<int, Item> Items { get; }

    private readonly IconDB iconDB;
    private readonly Dictionary<int, string> icons;

    private sealed class Row
    {
        public int Entry { get; set; }
        public string Name { get; set; } = "";
        public int Quality { get; set; }
        public int SellPrice { get; set; }
        public int ClassId { get; set; }
        public int SubclassId { get; set; }
        public string Icon { get; set; } = "";
    }

    public ItemDB(DataConfig dataConfig, IconDB iconDB)
    {
        this.iconDB = iconDB;
        var rows = JsonConvert.DeserializeObject<Row[]>(File.ReadAllText(Path.Join(dataConfig.Root, FILE))) ?? [];
        Items = rows.ToDictionary(r => r.Entry, r => new Item
        {
            Entry = r.Entry,
            Name = r.Name,
            Quality = r.Quality,
            SellPrice = r.SellPrice,
            ClassId = (SharedLib.Data.ItemClass)r.ClassId,
            SubclassId = r.SubclassId,
        });
        icons = rows.ToDictionary(r => r.Entry, r => r.Icon);
    }

    /// <summary>Null when the item or its icon is unknown.</summary>
    public string? GetItemIconUrl(int entry, int size)
        => icons.TryGetValue(entry, out var icon) && icon.Length > 0 ? iconDB.Url(icon, size) : null;
}
