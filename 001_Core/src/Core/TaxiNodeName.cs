using System.Numerics;
using Core.Database;
using SharedLib;
using SharedLib.Extensions;

namespace Core;

/// <summary>Flight masters by name: whether a flight gets the character nearer to a far target than walking.</summary>
public static class TaxiNodeName
{
    /// <summary>A walk shorter than this is always walked.</summary>
    public const float MIN_FLIGHT_YARDS = 1000f;

    /// <summary>
    /// The flight master to fly to before walking to <paramref name="targetWorld"/>: the faction's node
    /// nearest the target, when walking to the nearest node, flying, and walking on from there is less
    /// than half the straight walk; null when walking is better or the zone is unknown.
    /// </summary>
    public static string? HopBeforeWalking(KnownTaxiNodes nodes, WorldMapAreaDB maps, Faction faction,
        Vector3 targetWorld, Vector3 playerWorld, int uiMapId)
    {
        int continent = maps.GetMapId(uiMapId);
        float walk = playerWorld.WorldDistanceXYTo(targetWorld);
        if (continent < 0 || walk < MIN_FLIGHT_YARDS)
            return null;

        KnownTaxiNodes.Node? from = null, to = null;
        float fromYards = float.MaxValue, toYards = float.MaxValue;
        foreach (var n in nodes.Nodes)
        {
            if (n.MapID != continent || (n.Faction != Faction.None && n.Faction != faction))
                continue;
            Vector3 p = new(n.X, n.Y, n.Z);
            float a = playerWorld.WorldDistanceXYTo(p), b = targetWorld.WorldDistanceXYTo(p);
            if (a < fromYards) { fromYards = a; from = n; }
            if (b < toYards) { toYards = b; to = n; }
        }

        return from != null && to != null && from != to && fromYards + toYards < walk / 2 ? to.Name : null;
    }
}
