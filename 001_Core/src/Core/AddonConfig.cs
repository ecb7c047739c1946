using System.IO;
using Newtonsoft.Json;

namespace Core;

/// <summary>The addon's settings: its title, which is the addon's folder and Lua global.</summary>
public sealed class AddonConfig
{
    public const string FILENAME = "addon_config.json";

    public string Title { get; set; } = string.Empty;

    public static bool Exists() => File.Exists(FILENAME);

    public static AddonConfig Load()
        => Exists() ? JsonConvert.DeserializeObject<AddonConfig>(File.ReadAllText(FILENAME)) ?? new() : new();
}
