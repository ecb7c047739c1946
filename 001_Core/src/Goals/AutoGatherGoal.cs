using System.IO;
using System.Numerics;
using Core.GOAP;
using Game;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SharedLib.Extensions;

namespace Core.Goals;

/// <summary>
/// Walks the profile's route round and round and watches the minimap: a new yellow node dot is
/// counted, and in automatic gathering walked to and gathered with the gather key; a node that
/// cannot be reached or gathered is left. In attended gathering the player gathers, so the dot is
/// only counted and the walk goes on. With nothing to gather (pool fishing) the route is only walked.
/// </summary>
public sealed partial class AutoGatherGoal : GoapGoal, IDisposable
{
    /// <summary>Above pool fishing's cost (19): at a pool the fishing goal takes over from the walk.</summary>
    public const float GOAL_COST = 20f;

    /// <summary>Closer than this to the node the minimap keeps its zoom (<see cref="GatherTrackingGoal"/>).</summary>
    public const float NEAR_NODE_YARDS = 20f;

    /// <summary>Close enough to gather.</summary>
    public const float GATHER_YARDS = 4f;

    /// <summary>A dot this close to a node already seen is that node.</summary>
    public const float SAME_NODE_YARDS = 15f;

    /// <summary>The walk to a node gets this long before the node is left.</summary>
    public const int APPROACH_MS = 30_000;

    /// <summary>The gather cast must start within this, and end within <see cref="CAST_MS"/>.</summary>
    public const int CAST_START_MS = 2000;
    public const int CAST_MS = 10_000;
    public const int GATHER_TRIES = 2;

    /// <summary>A gathered or left node grows back after this; until then its dot is not taken again.</summary>
    public const int RESPAWN_MINUTES = 10;

    /// <summary>
    /// The minimap's radius in yards at each zoom step (outdoors): 466⅔ yd across at zoom 0, 66⅔ yd
    /// less with each step.
    /// </summary>
    public static float MinimapRadiusYards(int zoom) => (1400f - 200f * Math.Clamp(zoom, 0, 5)) / 3f / 2f;

    private static volatile bool nearNode;

    /// <summary>The character is near the node it walks to.</summary>
    public static bool NearNode => nearNode;

    public int NodesFound { get; private set; }
    public int GatherCasts { get; private set; }
    public int HerbsGathered { get; private set; }
    public int OreGathered { get; private set; }
    public int NodesAbandoned { get; private set; }

    /// <summary>The node walked to, world position; null while walking the route.</summary>
    public Vector3? CurrentNode { get; private set; }

    public DateTime? LastGatherUtc { get; private set; }

    public override float Cost => GOAL_COST;

    private readonly ILogger<AutoGatherGoal> logger;
    private readonly ConfigurableInput input;
    private readonly PlayerReader player;
    private readonly AddonBits bits;
    private readonly Wait wait;
    private readonly Navigation navigation;
    private readonly IScreenImageProvider screen;
    private readonly IMinimapImageProvider minimap;
    private readonly WorldMapAreaDB maps;
    private readonly GatherSettings settings;
    private readonly KeyAction gatherKey;
    private readonly GatherTrackingGoal? tracking;
    private readonly string routeFile;
    private readonly Vector3[] mapRoute;
    private readonly bool gatherNodes;
    private readonly TimeProvider clock;

    private readonly List<(Vector3 Node, DateTime At)> seen = [];
    private DateTime approachStart;

    public AutoGatherGoal(ILogger<AutoGatherGoal> logger, ConfigurableInput input, PlayerReader player, AddonBits bits,
        Wait wait, Navigation navigation, IScreenImageProvider screen, IMinimapImageProvider minimap, WorldMapAreaDB maps,
        GatherSettings settings, KeyAction gatherKey, GatherTrackingGoal? tracking, string routeFile, bool gatherNodes,
        TimeProvider clock) : base(nameof(AutoGatherGoal))
    {
        this.logger = logger;
        this.input = input;
        this.player = player;
        this.bits = bits;
        this.wait = wait;
        this.navigation = navigation;
        this.screen = screen;
        this.minimap = minimap;
        this.maps = maps;
        this.settings = settings;
        this.gatherKey = gatherKey;
        this.tracking = tracking;
        this.routeFile = routeFile;
        this.gatherNodes = gatherNodes;
        this.clock = clock;
        // The route file holds map points of the zone, as the route pages write them.
        mapRoute = File.Exists(routeFile) ? JsonConvert.DeserializeObject<Vector3[]>(File.ReadAllText(routeFile)) ?? [] : [];

        navigation.OnWaypointUnreachable += OnWaypointUnreachable;
        AddPrecondition(GoapKey.incombat, false);
        DisplayName = gatherNodes ? "Собирает узлы" : "Идёт по маршруту";
    }

    public override bool CanRun() => (settings.Herbs || settings.Ore || !gatherNodes) && (mapRoute.Length > 0 || CurrentNode != null) && !bits.OnTaxi();

    public override void OnEnter()
    {
        if (CurrentNode is { } node)
            Approach(node);
        // Another goal's turn (a tracking switch) keeps the place on the route.
        else if (!navigation.HasWaypoint())
            WalkRoute();
        else
            navigation.Resume();
    }

    public override void Update()
    {
        DateTime now = clock.GetUtcNow().UtcDateTime;
        if (CurrentNode is { } node)
        {
            float yards = player.WorldPos.WorldDistanceXYTo(node);
            nearNode = yards <= NEAR_NODE_YARDS;
            if (yards <= GATHER_YARDS)
                Gather(node, now);
            else if ((now - approachStart).TotalMilliseconds > APPROACH_MS)
                Abandon(node, "not reached");
            else
                navigation.Update();
        }
        else
        {
            if (LookForNode(now) == null)
            {
                if (!navigation.HasWaypoint())
                    WalkRoute();
                navigation.Update();
            }
        }
        wait.Update();
    }

    public override void OnExit()
    {
        nearNode = false;
        navigation.StopMovement();
    }

    public void Dispose() => navigation.Dispose();

    /// <summary>Takes the nearest new dot on the minimap: counted, and walked to when gathering.</summary>
    private Vector3? LookForNode(DateTime now)
    {
        if (!settings.Herbs && !settings.Ore)
            return null;
        seen.RemoveAll(s => (now - s.At).TotalMinutes >= RESPAWN_MINUTES);
        Vector3 here = player.WorldPos;
        Vector3? best = null;
        foreach (Vector3 node in MinimapWorldNodes(here))
        {
            if (seen.Any(s => s.Node.WorldDistanceXYTo(node) <= SAME_NODE_YARDS))
                continue;
            if (best == null || here.WorldDistanceXYTo(node) < here.WorldDistanceXYTo(best.Value))
                best = node;
        }
        if (best is not { } found)
            return null;

        NodesFound++;
        seen.Add((found, now));
        LogNode(logger, found.X, found.Y, here.WorldDistanceXYTo(found));
        if (!gatherNodes)
            return null;
        Approach(found);
        return found;
    }

    /// <summary>The node dots of the minimap as world points around <paramref name="here"/>.</summary>
    private IEnumerable<Vector3> MinimapWorldNodes(Vector3 here)
    {
        MinimapSettings ms = minimap.MinimapSettings;
        if (!ms.IsValid || screen.ScreenImage is not { } frame)
            return [];
        var area = MinimapNodes.Area(frame, ms.Width);
        if (area.Width <= 0 || area.Height <= 0)
            return [];

        float yardsPerPixel = MinimapRadiusYards(ms.Zoom) * 2 / ms.Width;
        // Up on the minimap is north, or the facing when it rotates; X grows north and Y west.
        float facing = ms.RotateMinimap ? player.Direction : 0;
        Vector2 up = new(MathF.Cos(facing), MathF.Sin(facing));
        Vector2 right = new(MathF.Sin(facing), -MathF.Cos(facing));
        Vector2 centre = new(area.Width / 2f, area.Height / 2f);
        return MinimapNodes.Find(frame, area, 1f).Select(dot =>
        {
            Vector2 d = (dot - centre) * yardsPerPixel;
            Vector2 world = new Vector2(here.X, here.Y) - d.Y * up + d.X * right;
            return new Vector3(world, here.Z);
        }).ToList();
    }

    private void WalkRoute()
    {
        if (mapRoute.Length == 0)
            return;
        Vector3[] world = [.. mapRoute.Select(p => maps.ToWorld_FlipXY(player.UIMapId.Value, p))];
        navigation.SetRoute(routeFile, world);
    }

    private void Approach(Vector3 node)
    {
        CurrentNode = node;
        // The gather key's path marks the walk to a node: tracking is not switched meanwhile.
        gatherKey.Path = [node];
        approachStart = clock.GetUtcNow().UtcDateTime;
        navigation.SetWayPoints([node]);
    }

    private void Gather(Vector3 node, DateTime now)
    {
        navigation.StopMovement();
        for (int i = 0; i < GATHER_TRIES; i++)
        {
            input.PressRandom(gatherKey);
            if (wait.Until(CAST_START_MS, player.IsCasting) < 0)
                continue;
            GatherCasts++;
            // A cast that ends in a fight was interrupted: the node is still there.
            if (wait.Until(CAST_MS, () => !player.IsCasting()) >= 0 && !bits.Combat())
            {
                if (Kind() == GatherTrackingGoal.Tracking.Herbs) HerbsGathered++;
                else OreGathered++;
                LastGatherUtc = now;
                LogGathered(logger, Kind(), node.X, node.Y);
                Done();
                return;
            }
        }
        Abandon(node, "not gathered");
    }

    /// <summary>What the dot was: the tracking shown when it was found, or the one resource gathered.</summary>
    private GatherTrackingGoal.Tracking Kind()
        => tracking?.Current is { } t && t != GatherTrackingGoal.Tracking.None ? t
            : settings.Herbs ? GatherTrackingGoal.Tracking.Herbs : GatherTrackingGoal.Tracking.Ore;

    private void OnWaypointUnreachable()
    {
        if (CurrentNode is { } node)
            Abandon(node, "unreachable");
    }

    private void Abandon(Vector3 node, string why)
    {
        NodesAbandoned++;
        LogAbandoned(logger, node.X, node.Y, why);
        Done();
    }

    private void Done()
    {
        CurrentNode = null;
        nearNode = false;
        gatherKey.Path = [];
        navigation.Stop();
        WalkRoute();
    }

    [LoggerMessage(330, LogLevel.Information, "Gather node at {X:0},{Y:0}, {Yards:0} yd away")]
    private static partial void LogNode(ILogger logger, float x, float y, float yards);

    [LoggerMessage(331, LogLevel.Information, "Gathered {Kind} at {X:0},{Y:0}")]
    private static partial void LogGathered(ILogger logger, GatherTrackingGoal.Tracking kind, float x, float y);

    [LoggerMessage(332, LogLevel.Warning, "Gather node at {X:0},{Y:0} left: {Why}")]
    private static partial void LogAbandoned(ILogger logger, float x, float y, string why);
}
