using System.Numerics;

namespace Core;

/// <summary>A class profile, read from its JSON file under <see cref="DataConfig.Class"/>.</summary>
public sealed class ClassConfiguration
{
    public Mode Mode { get; set; }
    public bool GatheringMode { get; set; }
    public bool Mail { get; set; }

    public GatherSettings? Gather { get; set; }

    /// <summary>The key that gathers a node; empty means Interact with the node targeted.</summary>
    public string? GatherKey { get; set; }

    public PathSettings[] Paths { get; set; } = [];

    public bool UseMount { get; set; }

    public bool PoolFishing { get; set; }

    public Vector3 FishSpot { get; set; }

    public int FishSpotMap { get; set; }

    public KeyAction Interact { get; set; } = new() { Name = "Interact" };

    public KeyAction Mount { get; set; } = new() { Name = "Mount" };

    public KeyActions Fish { get; set; } = new();

    /// <summary>The key sequences of a fight and around it, by when they are pressed.</summary>
    public KeyActions Pull { get; set; } = new();
    public KeyActions Combat { get; set; } = new();
    public KeyActions Adhoc { get; set; } = new();
    public KeyActions Parallel { get; set; } = new();
    public KeyActions Flee { get; set; } = new();
    public KeyActions Form { get; set; } = new();

    /// <summary>Named integer lists of the profile, e.g. the ranks of a spell ("SPELL_...").</summary>
    public Dictionary<string, int[]> IntVariables { get; set; } = [];
}
