using System.IO;

namespace Core;

/// <summary>
/// Names the data folder: profiles under <see cref="Class"/>, path files under <see cref="Path"/>,
/// and the databases' files in <see cref="Root"/>. The root comes from the setting
/// <c>TILT_DATA</c> and defaults to the "Json" folder beside the program.
/// </summary>
public sealed class DataConfig
{
    public const string ENV_ROOT = "TILT_DATA";
    public const string DEFAULT_FOLDER = "Json";

    public string Root { get; }
    public string Path => System.IO.Path.Join(Root, "path");
    public string Class => System.IO.Path.Join(Root, "class");

    public DataConfig(string root)
    {
        Root = root;
    }

    /// <summary>A route file under <see cref="Path"/>; route names name their folder with '\' (GatherMateRoutes, FishingPools).</summary>
    public string RouteFile(string name) => System.IO.Path.Join(Path, name.Replace('\\', System.IO.Path.DirectorySeparatorChar));

    public static string DefaultRoot()
    {
        string? env = Environment.GetEnvironmentVariable(ENV_ROOT);
        return string.IsNullOrWhiteSpace(env)
            ? System.IO.Path.Join(AppContext.BaseDirectory, DEFAULT_FOLDER)
            : env;
    }

    public static DataConfig Load() => new(DefaultRoot());

    /// <summary>True when the map tiles of that client version are in the data folder.</summary>
    public static bool HasLeaflet(string clientVersion)
        => Directory.Exists(System.IO.Path.Join(DefaultRoot(), "leaflet", clientVersion));
}
