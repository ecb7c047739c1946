using System.Numerics;

namespace Core;

/// <summary>
/// Headings as the game gives the player's facing: radians from north, counter-clockwise (turning
/// left raises it), 0 to 2π.
/// </summary>
public static class DirectionCalculator
{
    /// <summary>Map points: X grows to the east, Y to the south.</summary>
    public static float CalculateMapHeading(Vector3 fromMap, Vector3 toMap)
        => Normalize(MathF.Atan2(-(toMap.X - fromMap.X), -(toMap.Y - fromMap.Y)));

    /// <summary>World points: X grows to the north, Y to the west.</summary>
    public static float CalculateWorldHeading(Vector3 fromWorld, Vector3 toWorld)
        => Normalize(MathF.Atan2(toWorld.Y - fromWorld.Y, toWorld.X - fromWorld.X));

    private static float Normalize(float heading)
        => heading < 0 ? heading + MathF.Tau : heading;
}
