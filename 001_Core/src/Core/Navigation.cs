using System.Numerics;
using Core.Goals;
using Microsoft.Extensions.Logging;
using SharedLib.Extensions;

namespace Core;

/// <summary>
/// Walks the character along a route, one waypoint after another: turns toward the next waypoint,
/// holds forward, and tells by its events when a waypoint or the end is reached, when the pather
/// finds no route, and when a waypoint cannot be reached (no progress for <see cref="STUCK_MS"/>).
/// A route of world points comes from the caller; a route to a map destination comes from the
/// pather and is walked on the map.
/// </summary>
public sealed partial class Navigation(ILogger<Navigation> logger, PlayerReader player, ConfigurableInput input,
    PlayerDirection direction, StopMoving stopMoving, IPPather pather, CancellationTokenSource cts, TimeProvider clock) : IDisposable
{
    /// <summary>A world waypoint closer than this is reached.</summary>
    public const float REACHED_YARDS = 3f;

    /// <summary>A map waypoint closer than this (map percent, as the pather measures) is reached.</summary>
    public const float REACHED_MAP = 0.25f;

    /// <summary>Without this much progress for <see cref="STUCK_MS"/> the waypoint counts as unreachable.</summary>
    public const float PROGRESS_YARDS = 1f;
    public const float PROGRESS_MAP = 0.05f;
    public const int STUCK_MS = 5000;

    public event Action? OnDestinationReached;
    public event Action? OnWayPointReached;
    public event Action? OnNoPathFound;
    public event Action? OnWaypointUnreachable;

    private Vector3[] route = [];
    private int index;
    private bool mapRoute;
    private UnreachableWaypoints? unreachable;
    private Vector3 progressFrom;
    private DateTime progressAt;

    public Vector3[] TotalRoute => route;

    public DateTime LastActive { get; private set; }

    public bool HasWaypoint() => index < route.Length;

    /// <summary>The route has a point left to walk to, <see cref="NextMapPoint"/>.</summary>
    public bool HasNext() => HasWaypoint();

    /// <summary>The point walked to now, on the current zone's map; zero when none is left.</summary>
    public Vector3 NextMapPoint()
        => !HasWaypoint() ? default : mapRoute ? route[index] : WorldMapAreaDB.ToMap_FlipXY(route[index], player.WorldMapArea);

    /// <summary>
    /// While on, a later waypoint that is already nearer than the one walked to is taken at once, so
    /// the walk does not turn back to points it has cut past.
    /// </summary>
    public bool SimplifyRouteToWaypoint { get; set; } = true;

    /// <summary>Walks the world points in order.</summary>
    public void SetWayPoints(ReadOnlySpan<Vector3> points)
    {
        unreachable = null;
        SetWorldRoute(points.ToArray());
    }

    /// <summary>
    /// Walks a route read from <paramref name="routeFile"/>: waypoints that failed before are left
    /// out, and each waypoint that cannot be reached is recorded beside the file.
    /// </summary>
    public void SetRoute(string routeFile, Vector3[] worldRoute)
    {
        unreachable = new UnreachableWaypoints(logger, routeFile);
        SetWorldRoute(unreachable.Filter(worldRoute));
    }

    private void SetWorldRoute(Vector3[] points)
    {
        // Inside the Burning Blade Coven the pather finds no way out: its fixed exit walk comes first.
        if (points.Length > 0)
        {
            Vector3[] exit = BurningBladeCoven.ExitRoute(player.UIMapId.Value, player.WorldPos, points[0]);
            if (exit.Length > 0)
                points = [.. exit, .. points.AsSpan(1)];
        }
        Start(points, map: false);
    }

    /// <summary>Walks to a point of the current map along the route the pather finds.</summary>
    public void SetGuideDestination(Vector3 mapPos)
    {
        unreachable = null;
        Vector3 from = new(player.MapPos.X, player.MapPos.Y, player.WorldPos.Z);
        Vector3[] found = pather.FindMapRoute(player.UIMapId.Value, from, new Vector3(mapPos.X, mapPos.Y, 0));
        if (found.Length == 0)
        {
            LogNoPath(logger, player.UIMapId.Value, mapPos.X, mapPos.Y);
            Start([], map: true);
            OnNoPathFound?.Invoke();
            return;
        }
        Start(found, map: true);
    }

    private void Start(Vector3[] points, bool map)
    {
        route = points;
        mapRoute = map;
        index = 0;
        ResetStuckParameters();
    }

    public void ResetStuckParameters()
    {
        progressFrom = Position();
        progressAt = clock.GetUtcNow().UtcDateTime;
    }

    /// <summary>One step: advances past reached waypoints, checks progress, steers and walks.</summary>
    public void Update()
    {
        if (!HasWaypoint())
            return;

        DateTime now = clock.GetUtcNow().UtcDateTime;
        LastActive = now;
        Vector3 pos = Position();

        if (Distance(pos, route[index]) < (mapRoute ? REACHED_MAP : REACHED_YARDS))
        {
            index++;
            ResetStuckParameters();
            if (!HasWaypoint())
            {
                stopMoving.Stop();
                OnDestinationReached?.Invoke();
                return;
            }
            OnWayPointReached?.Invoke();
        }

        if (Distance(pos, progressFrom) >= (mapRoute ? PROGRESS_MAP : PROGRESS_YARDS))
        {
            progressFrom = pos;
            progressAt = now;
        }
        else if ((now - progressAt).TotalMilliseconds > STUCK_MS)
        {
            Unreachable();
            return;
        }

        if (SimplifyRouteToWaypoint)
            while (index + 1 < route.Length && Distance(pos, route[index + 1]) < Distance(pos, route[index]))
                index++;

        Vector3 target = route[index];
        float heading = mapRoute
            ? DirectionCalculator.CalculateMapHeading(pos, target)
            : DirectionCalculator.CalculateWorldHeading(pos, target);
        direction.SetDirection(heading, cts.Token);
        input.StartForward();
    }

    private void Unreachable()
    {
        Vector3 point = route[index];
        LogUnreachable(logger, point.X, point.Y);
        unreachable?.RecordFailure(point);
        // The walk goes on with the next waypoint.
        index++;
        ResetStuckParameters();
        if (!HasWaypoint())
            stopMoving.Stop();
        OnWaypointUnreachable?.Invoke();
    }

    /// <summary>Goes on with the route after a pause; the pause does not count as being stuck.</summary>
    public void Resume() => ResetStuckParameters();

    /// <summary>Lets go of the movement keys; the route stays.</summary>
    public void StopMovement() => stopMoving.Stop();

    /// <summary>Forgets the route.</summary>
    public void Stop()
    {
        route = [];
        index = 0;
    }

    private Vector3 Position() => mapRoute ? player.MapPos : player.WorldPos;

    private float Distance(Vector3 a, Vector3 b)
        => mapRoute ? BattlegroundNavigation.MapDistance(new(a.X, a.Y), new(b.X, b.Y)) : a.WorldDistanceXYTo(b);

    public void Dispose()
    {
        Stop();
        stopMoving.Stop();
    }

    [LoggerMessage(EventId = 120, Level = LogLevel.Warning, Message = "No path on map {Map} to {X:0.0},{Y:0.0}")]
    private static partial void LogNoPath(ILogger logger, int map, float x, float y);

    [LoggerMessage(EventId = 121, Level = LogLevel.Warning, Message = "Waypoint {X:0.0},{Y:0.0} unreachable")]
    private static partial void LogUnreachable(ILogger logger, float x, float y);
}
