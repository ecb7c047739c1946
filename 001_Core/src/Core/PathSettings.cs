namespace Core;

/// <summary>A route of the profile: a path file under <see cref="DataConfig.Path"/>.</summary>
public sealed class PathSettings
{
    public int Id { get; set; }

    public string PathFilename { get; set; } = string.Empty;

    public string DisplayName => System.IO.Path.GetFileNameWithoutExtension(PathFilename);
}
