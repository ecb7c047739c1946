using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Core;

/// <summary>
/// The sale rules of the leveling run, kept in <c>leveling_sale.json</c> beside the exe as the
/// category names, e.g. <c>{"Sell":"Graypoor, ExtraFood"}</c>.
/// </summary>
public static class LevelingSaleSettings
{
    public const string FILE_NAME = "leveling_sale.json";
    /// <summary>Without a file (or with an unreadable one) only grey junk is sold.</summary>
    public const SaleCategory DEFAULT = SaleCategory.Graypoor;

    public static string FilePath => Path.Join(AppContext.BaseDirectory, FILE_NAME);

    private sealed class Stored
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public SaleCategory Sell { get; set; } = DEFAULT;
    }

    public static SaleCategory Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return (JsonConvert.DeserializeObject<Stored>(File.ReadAllText(FilePath)) ?? new Stored()).Sell;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return DEFAULT;
    }

    /// <summary>False when the file could not be written; the old rules then stay in force.</summary>
    public static bool Save(SaleCategory sell)
    {
        try
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(new Stored { Sell = sell }), new UTF8Encoding(false));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
