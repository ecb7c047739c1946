namespace Core;

/// <summary>How a generated route moves between its stops.</summary>
public enum RouteGenMode
{
    /// <summary>Stops drawn at random, weighted by spawn density; each seed and lap gives another route.</summary>
    Wander,
    /// <summary>One round over the largest packs; the same route every time.</summary>
    Loop,
}

/// <summary>Which spawns the route keeps.</summary>
public enum RouteFocus
{
    /// <summary>Only packs holding at least <see cref="RouteGenSettings.MinClusterShare"/> of the spawns; isolated spawns are dropped.</summary>
    Density,
    /// <summary>Every pack; only isolated single spawns are dropped.</summary>
    Balanced,
    /// <summary>Everything that matched.</summary>
    Coverage,
}

/// <summary>
/// A request for <see cref="RouteGenerator"/>: where (zone or subzone, the character's zone when
/// both are empty), which creatures (<see cref="Mobs"/>, a filter such as
/// <c>Level &gt;= PlayerLevel - 3 &amp;&amp; !Elite</c>) and the route's shape. A profile path
/// carries one as <see cref="PathSettings.Generate"/>.
/// </summary>
public sealed class RouteGenSettings
{
    public string? Zone { get; set; }
    public string? Subzone { get; set; }
    /// <summary>The zone by its UI map, used when no zone name is given.</summary>
    public int? UIMapId { get; set; }
    /// <summary>The file name of the generated route, for a profile's own use.</summary>
    public string? Name { get; set; }
    public string? Mobs { get; set; }
    public RouteGenMode Mode { get; set; } = RouteGenMode.Wander;
    public RouteFocus Focus { get; set; } = RouteFocus.Balanced;
    /// <summary>The smallest share of the matched spawns a pack needs under <see cref="RouteFocus.Density"/>.</summary>
    public float MinClusterShare { get; set; } = 0.1f;
    /// <summary>How strongly dense cells are preferred as Wander stops: 0 any spawn cell alike, 1 in proportion to spawns, more favours packs further.</summary>
    public float DensityBias { get; set; } = 1f;
    public float WaypointSpacingYards { get; set; } = 20f;
    public int Stops { get; set; } = 8;
    /// <summary>How far around the spawns the walkable area reaches.</summary>
    public float PaddingYards { get; set; } = 20f;
    /// <summary>The largest height step between neighbouring cells, and between a spawn and the floor under it.</summary>
    public float MaxVerticalDelta { get; set; } = 8f;
    /// <summary>The least distance between two stops.</summary>
    public float MinSpacingYards { get; set; } = 40f;
    public int? Seed { get; set; }
}

/// <summary>Seeds for <see cref="RouteGenerator.Sample"/>.</summary>
public static class RouteSeed
{
    /// <summary>
    /// One seed from the user's seed, a stream (which random draw of the generator) and the lap (which
    /// variant): the same three give the same seed in every run, neighbours give unrelated ones.
    /// </summary>
    public static int For(int seed, int stream, int lap)
    {
        // SplitMix64 steps over the three parts; HashCode is randomised per process, so it is not used.
        ulong x = (uint)seed;
        x = Mix(x + 0x9E3779B97F4A7C15UL * (uint)(stream + 1));
        x = Mix(x + 0x9E3779B97F4A7C15UL * (uint)(lap + 1));
        return (int)(x & 0x7FFFFFFF);
    }

    private static ulong Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
}
