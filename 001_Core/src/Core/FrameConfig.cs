using System.IO;
using Newtonsoft.Json;

namespace Core;

/// <summary>The calibrated layout of the addon's data cells on screen.</summary>
public static class FrameConfig
{
    public const string FILENAME = "frame_config.json";

    public static bool Exists() => File.Exists(FILENAME);

    public static DataFrameConfig Load()
        => JsonConvert.DeserializeObject<DataFrameConfig>(File.ReadAllText(FILENAME)) ?? throw new InvalidDataException(FILENAME);
}
