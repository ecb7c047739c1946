using System.Numerics;
using Core;

namespace PPather;

/// <summary>
/// Stands in for the navmesh pathfinder: without the game's navigation meshes every map is taken
/// as open ground, so a route is the straight line between the two points, cut into steps of at
/// most <see cref="STEP"/> map percent, and the only floor is the one the point stands on.
/// </summary>
public sealed class StraightPather : IPPather
{
    public const float STEP = 1f;

    public Vector3[] FindMapRoute(int uiMap, Vector3 from, Vector3 to)
    {
        float length = Vector2.Distance(new(from.X, from.Y), new(to.X, to.Y));
        int steps = Math.Max(1, (int)MathF.Ceiling(length / STEP));
        Vector3[] route = new Vector3[steps];
        for (int i = 1; i <= steps; i++)
            route[i - 1] = Vector3.Lerp(from, to, (float)i / steps);
        return route;
    }

    public float[] WalkableFloors(int map, Vector3 world) => [world.Z];
}
