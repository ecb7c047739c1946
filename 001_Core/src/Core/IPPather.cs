using System.Numerics;

namespace Core;

/// <summary>
/// The navmesh pathfinder. Points on a UI map are map percents (X, Y) with the floor height in Z.
/// </summary>
public interface IPPather
{
    /// <summary>A walkable route on <paramref name="uiMap"/> from <paramref name="from"/> to <paramref name="to"/>; empty when there is none.</summary>
    Vector3[] FindMapRoute(int uiMap, Vector3 from, Vector3 to);

    /// <summary>The heights of the walkable floors under the world point <paramref name="world"/> on <paramref name="map"/>.</summary>
    float[] WalkableFloors(int map, Vector3 world);
}
