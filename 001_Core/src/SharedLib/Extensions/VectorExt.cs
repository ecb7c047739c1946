using System.Numerics;

namespace SharedLib.Extensions;

/// <summary>Distances in world yards on the ground plane (height ignored).</summary>
public static class VectorExt
{
    public static float WorldDistanceXY(Vector3 a, Vector3 b)
        => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    public static float WorldDistanceXYTo(this Vector3 a, in Vector3 b) => WorldDistanceXY(a, b);

    /// <summary>Length of a path, leg by leg, measured by <paramref name="distance"/>.</summary>
    public static float TotalDistance(this ReadOnlySpan<Vector3> path, Func<Vector3, Vector3, float> distance)
    {
        float total = 0;
        for (int i = 1; i < path.Length; i++)
            total += distance(path[i - 1], path[i]);
        return total;
    }
}
