using System;
using System.Linq;
using System.Numerics;

namespace Core.Goals;

// Waypoint bookkeeping for routes computed on the world map.
public sealed class BattlegroundNavigation(IPPather pather)
{
    private IPPather pather = pather;

    // How often to recompute the world-map route, once a fresh position fix has arrived.
    public const int REPLAN_MS = 1500;

    // Forgiving switch from one waypoint to the next.
    public const float WAYPOINT_REACHED = 2.5f;

    // Tighter for a narrow passage, where cutting the corner would leave the walk a wall away.
    public const float NARROW_WAYPOINT_REACHED = 0.65f;

    // How far ahead to aim after getting stuck.
    public const int SKIP_STEP = 3;
    public const int SKIP_MAX = 12;

    // The world map covers a 1.5:1 strip of world, not a square.
    public const float WORLD_MAP_ASPECT = 1.5f;

    private Vector3[] route = [];
    private Vector2 dest;
    private DateTime plannedAt;
    private DateTime fixUsed;
    private bool forceReplan;
    private int index, skip;

    // Height of the walkable floor the route starts from. ResolveFloor picks one of the candidate floors
    // under the current position and, when asked, advances to the next one.
    public float StartFloor { get; private set; }
    private int floorMap;
    private Vector2 floorPosition;
    private float[] floorCandidates = [];
    private int floorIndex;

    public void ResolveFloor(int map, Vector2 pos, Vector3 world, bool tryNext)
    {
        // Within 4 map units on the same map the cached candidates are kept, so tryNext can cycle
        // through them instead of querying again.
        if (floorMap != map || MapDistance(floorPosition, pos) > 4f)
        {
            floorCandidates = pather.WalkableFloors(map, world);
            // Without a known floor, or after a map change or a long move, start from the lowest level.
            if (StartFloor == 0 || floorMap != map || MapDistance(floorPosition, pos) > 10f)
                Array.Sort(floorCandidates);
            else
                // Otherwise prefer the level closest to the current floor.
                floorCandidates = floorCandidates.OrderBy(f => Math.Abs(f - StartFloor)).ToArray();
            // Index 0 is the lowest or the closest level, according to the ordering just chosen.
            floorPosition = pos; floorMap = map; floorIndex = 0;
        }
        else if (tryNext && floorCandidates.Length > 1)
            floorIndex = (floorIndex + 1) % floorCandidates.Length;
        // No candidates -> no floor.
        StartFloor = floorCandidates.Length == 0 ? 0 : floorCandidates[floorIndex];
    }

    // The span is only valid until the next Step().
    public ReadOnlySpan<Vector3> Route => route;
    public Vector2 Destination => dest;
    public int Index => index;
    public int Skip => skip;

    // The exception thrown by the planner on the last replan, if any.
    public Exception? LastError { get; private set; }

    /// <summary>Returns a world-map point to steer toward, or null when there is no usable route.</summary>
    public Vector2? Step(DateTime now, int uiMap, Vector2 pos, Vector2 target, DateTime fixTime,
                         out bool replanned, bool narrow = false)
    {
        // Comparing fix timestamps makes the timed replan wait for a new position; replanning from
        // a stale one would give the same route.
        bool freshFix = fixTime != fixUsed;
        replanned = forceReplan || target != dest || (freshFix && (now - plannedAt).TotalMilliseconds > REPLAN_MS);

        if (replanned)
        {
            forceReplan = false;
            // A stuck replan keeps the target, so the skip set by OnStuck survives and is applied
            // to the new route.
            if (target != dest)
                skip = 0;
            dest = target;
            plannedAt = now;
            fixUsed = fixTime;
            LastError = null;
            try { route = pather.FindMapRoute(uiMap, new(pos, StartFloor), new(target, 0)); }
            catch (Exception e) { route = []; LastError = e; }
            index = 0;
        }

        // A route to somewhere else is not progress.
        if (route.Length == 0 || MapDistance(At(route.Length - 1), target) > 5)
            return null;

        if (index >= route.Length)
            index = route.Length - 1;
        float wr = narrow ? NARROW_WAYPOINT_REACHED : WAYPOINT_REACHED;
        // Never moves past the last waypoint, so At(index) stays in range and the final point
        // keeps being steered to.
        while (index < route.Length - 1 && MapDistance(pos, At(index)) < wr)
            index++;

        if (skip > 0)
        {
            // In a narrow passage the waypoints are not skipped; the pending skip is dropped.
            if (!narrow)
                index = Math.Min(index + skip, route.Length - 1);
            skip = 0;
        }
        return At(index);
    }

    // Forces a replan and aims further along the route next time.
    public void OnStuck()
    {
        forceReplan = true;
        // Each stuck call adds 3, capped at 12: 3, 6, 9, 12, 12.
        skip = Math.Min(skip + SKIP_STEP, SKIP_MAX);
    }

    // Follows a fixed path of world-map points.
    public Vector2 StaticStep(Vector2[] path, Vector2 pos)
    {
        // Compared by reference: a new array holding the same points starts again from its first
        // waypoint.
        if (!ReferenceEquals(staticPath, path))
        {
            staticPath = path;
            staticIndex = 0;
        }

        // Jump ahead to the furthest waypoint along the path that is nearer than the current one and
        // close by - never step backwards.
        for (int i = path.Length - 1; i > staticIndex; i--)
        {
            if (MapDistance(pos, path[i]) < MapDistance(pos, path[staticIndex]) &&
                MapDistance(pos, path[i]) < 7.5f)
            {
                staticIndex = i;
                break;
            }
        }
        while (staticIndex < path.Length - 1 && MapDistance(pos, path[staticIndex]) < WAYPOINT_REACHED)
            staticIndex++;

        // An empty path throws here; at least one point is required.
        return path[staticIndex];
    }

    public void ResetStatic() => staticPath = null;

    private Vector2[]? staticPath;
    private int staticIndex;

    /// <summary>
    /// Sum of segment lengths in MapDistance units; 0 for a route of fewer than two points.
    /// </summary>
    public float RouteLength()
    {
        float d = 0;
        for (int i = 1; i < route.Length; i++)
            d += MapDistance(At(i - 1), At(i));
        return d;
    }

    public static float MapDistance(Vector2 a, Vector2 b)
    {
        // X is scaled by the map aspect: (0,0) to (2,0) is 3, while (0,0) to (0,2) is 2.
        float dx = (a.X - b.X) * WORLD_MAP_ASPECT, dy = a.Y - b.Y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    private Vector2 At(int i) => new(route[i].X, route[i].Y);
}
