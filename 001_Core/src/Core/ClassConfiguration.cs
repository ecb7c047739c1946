namespace Core;

/// <summary>A class profile, read from its JSON file under <see cref="DataConfig.Class"/>.</summary>
public sealed class ClassConfiguration
{
    public Mode Mode { get; set; }
    public bool GatheringMode { get; set; }
    public bool Mail { get; set; }

    public PathSettings[] Paths { get; set; } = [];
}
