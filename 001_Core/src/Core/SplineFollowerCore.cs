using System.Numerics;

namespace Core;

/// <summary>Headings for steering along a line of world points.</summary>
public static class SplineFollowerCore
{
    /// <summary>The facing (radians, 0 north, growing to the west) from one world point to another; X north, Y west.</summary>
    public static float WorldHeading(Vector2 from, Vector2 to)
        => DirectionCalculator.CalculateWorldHeading(new Vector3(from, 0), new Vector3(to, 0));
}
