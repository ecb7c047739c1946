using System.IO;
using Game;

namespace Core;

/// <summary>Knows where the configured addon lives in the game folder and whether it is installed.</summary>
public sealed class AddonConfigurator(WowProcess process)
{
    public AddonConfig Config { get; private set; } = AddonConfig.Load();

    public event Action? OnChange;

    public string FinalAddonPath => string.IsNullOrEmpty(process.Path) || string.IsNullOrEmpty(Config.Title)
        ? string.Empty
        : Path.Join(process.Path, "Interface", "AddOns", Config.Title);

    public bool Installed()
    {
        string path = FinalAddonPath;
        return path.Length > 0 && File.Exists(Path.Join(path, Config.Title + ".toc"));
    }
}
