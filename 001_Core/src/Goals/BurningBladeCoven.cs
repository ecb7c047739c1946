/*
 * Builds a walk out of a fixed cave path: ExitRoute finds the nearest point of Exit to the start,
 * then returns the rest of that path with the destination appended, or an empty array when no exit
 * walk applies.
 */
using System;
using System.Numerics;

namespace Core.Goals;

internal static class BurningBladeCoven
{
    internal static Vector3[] ExitRoute(int map, Vector3 start, Vector3 destination)
    {
        if (map != 1411) return [];
        int entry = -1;
        // Distances are compared squared, so this caps the entry search at 36 units in X and Y.
        float entryDistance = 36 * 36;
        for (int i = 0; i < Exit.Length; i++)
        {
            Vector3 p = Exit[i];
            // A destination within 70 units of any exit point needs no exit walk.
            if (DistanceXY2(destination, p) < 70 * 70) return [];
            float d = DistanceXY2(start, p);
            if (d >= entryDistance) continue;
            // With a known height, only admit points on roughly the same level.
            if (start.Z != 0 && MathF.Abs(start.Z - p.Z) > 12) continue;
            entryDistance = d; entry = i;
        }
        // Being closest to the last point, the mouth, leaves nothing to walk.
        if (entry < 0 || entry == Exit.Length - 1) return [];
        // Within 6 units counts as already at the entry, so the walk starts one further along; 5
        // units from point 3 starts at point 4.
        int first = entryDistance <= 6 * 6 ? entry + 1 : entry;
        return [.. Exit.AsSpan(first), destination];
    }

    private static float DistanceXY2(Vector3 a, Vector3 b)
        => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);

    // Fixed walk from inside the cave out to its mouth.
    private static readonly Vector3[] Exit =
    [
        new(-60, -4220, 62),
        new(-35, -4228, 65),
        new(-32, -4239, 69),
        new(-25, -4257, 67),
        new(-39, -4272, 68),
        new(-54, -4299, 71),
        new(-55, -4322, 67),
        new(-58, -4325, 67),
        new(-83, -4332, 67),
        new(-111, -4333, 66),
        new(-135, -4366, 67),
        new(-156, -4361, 68),
        new(-178, -4364, 69),
        new(-191, -4371, 68),
    ];
}
