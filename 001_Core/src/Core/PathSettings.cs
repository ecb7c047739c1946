namespace Core;

/// <summary>A route of the profile: a path file under <see cref="DataConfig.Path"/>.</summary>
public sealed class PathSettings
{
    public int Id { get; set; }

    public string PathFilename { get; set; } = string.Empty;

    /// <summary>How the route of this path was (or is to be) generated; null for a recorded path.</summary>
    public RouteGenSettings? Generate { get; set; }

    public string DisplayName => System.IO.Path.GetFileNameWithoutExtension(PathFilename);
}
