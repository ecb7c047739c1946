using Core.Database;
using Core.GOAP;
using Game;
using Microsoft.Extensions.Logging;
using SharedLib;
using SharedLib.Extensions;
using System.Numerics;

namespace Core.Goals;
public sealed partial class AuctionGoal : GoapGoal, Core.GOAP.IGoapEventListener, IRouteProvider, IDisposable
{
    public const string KeyActionName = "Auction";
    private const int OPEN_TIMEOUT = 2000;   // ms to wait for auction window after interact
    private const int POST_TIMEOUT = 180000; // 3 min max posting window
    private const int WAIT_SELLING = 5000;   // ms to wait for selling to start
    private const int POST_KEY_INTERVAL_MS = 1000; // ms between key presses

    // Retry / movement knobs.
    private const int INTERACT_TRIES = 3;
    public const float WALK_YARDS = 200f;
    public const float INTERACT_YARDS = 5f;
    public const int WALK_STEP_MS = 2500;
    public const int WALK_STEP_TRIES = 8;

    private readonly ILogger<AuctionGoal> logger;
    private readonly ConfigurableInput input;
    private readonly KeyAction key;
    private readonly Wait wait;
    private readonly Navigation navigation;
    private readonly PlayerReader playerReader;
    private readonly AddonBits bits;
    private readonly StopMoving stopMoving;
    private readonly ClassConfiguration classConfig;
    private readonly GossipReader gossipReader;
    private readonly AuctioneerDB auctioneerDB;
    private readonly KnownTaxiNodes knownTaxiNodes;
    private readonly WorldMapAreaDB worldMapAreaDB;
    private readonly NpcNameTargeting npcNameTargeting;
    private readonly CursorScan cursorScan;
    private readonly IMouseInput mouseInput;
    private readonly IMountHandler mountHandler;
    private readonly CancellationToken token;

    /// <summary>
    /// Key pressed to post auctions.
    /// </summary>
    private static readonly ConsoleKey AuctionPostKey = ConsoleKey.N;


    private Vector3 auctioneerLocation;
    private readonly bool tryFindClosest;
    private State state = State.Finished;

    /// <summary>Don't retry before this time.</summary>
    private DateTime unavailableUntil = DateTime.MinValue;

    public override float Cost => key.Cost;
    public Vector3[] MapRoute() => [];
    public Vector3[] PathingRoute() => navigation.TotalRoute;
    public bool HasNext() => navigation.HasNext();
    public Vector3 NextMapPoint() => navigation.NextMapPoint();
    public DateTime LastActive => navigation.LastActive;

    public AuctionGoal(KeyAction key,
        ILogger<AuctionGoal> logger,
        ConfigurableInput input,
        Wait wait,
        PlayerReader playerReader,
        GossipReader gossipReader,
        AddonBits bits,
        Navigation navigation,
        StopMoving stopMoving,
        ClassConfiguration classConfig,
        AuctioneerDB auctioneerDB,
        KnownTaxiNodes knownTaxiNodes,
        WorldMapAreaDB worldMapAreaDB,
        NpcNameTargeting npcNameTargeting,
        CursorScan cursorScan,
        IMouseInput mouseInput,
        IMountHandler mountHandler,
        CancellationTokenSource cts) : base(nameof(AuctionGoal))
    {
        this.logger = logger;
        this.input = input;
        this.key = key;
        this.wait = wait;
        this.playerReader = playerReader;
        this.gossipReader = gossipReader;
        this.bits = bits;
        this.stopMoving = stopMoving;
        this.classConfig = classConfig;
        this.auctioneerDB = auctioneerDB;
        this.knownTaxiNodes = knownTaxiNodes;
        this.worldMapAreaDB = worldMapAreaDB;
        this.npcNameTargeting = npcNameTargeting;
        this.cursorScan = cursorScan;
        this.mouseInput = mouseInput;
        this.mountHandler = mountHandler;
        token = cts.Token;

        this.navigation = navigation;
        navigation.OnDestinationReached += Navigation_OnDestinationReached;
        navigation.OnWayPointReached += Navigation_OnWayPointReached;
        navigation.OnNoPathFound += Navigation_OnNoPathFound;
        navigation.OnWaypointUnreachable += Navigation_OnWaypointUnreachable;

        AddPrecondition(GoapKey.dangercombat, false);

        Keys = [key];

        // With no configured path the clerk is looked up on every resume, and Abort clears it
        // again so the next run searches afresh.
        tryFindClosest = key.Path.Length == 0;
    }

    public void Dispose() => navigation.Dispose();

    public override bool IsFinished => state == State.Finished;

    /// <summary>
    /// The goal stays idle for the 30-minute pause after an unreachable clerk, while on a taxi or
    /// guided transit, and whenever a flight hop would close the gap first.
    /// </summary>
    public override bool CanRun() =>
        key.CanRun()
        && DateTime.UtcNow >= unavailableUntil
        && !bits.OnTaxi()
        && !GuideTransit.Riding
        && !ShouldFlyFirst();

    /// <summary>Prefer a flight hop over walking when one closes the gap.</summary>
    private bool ShouldFlyFirst()
    {
        var auc = auctioneerLocation;
        if (auc == Vector3.Zero)
        {
            // With no clerk chosen yet, Vector3.Zero stands for "no location", so the check falls
            // back to the nearest clerk for the current map and faction.
            var near = auctioneerDB.GetNearest(playerReader.UIMapId.Value, playerReader.WorldPos, playerReader.Faction);
            if (near == null) return false;
            auc = near.Value;
        }

        return TaxiNodeName.HopBeforeWalking(knownTaxiNodes, worldMapAreaDB, playerReader.Faction,
            auc, playerReader.WorldPos, playerReader.UIMapId.Value) != null;
    }

    public void OnGoapEvent(GoapEventArgs e)
    {
        switch (e)
        {
            case ResumeEvent:
                Resume();
                break;
            case AbortEvent:
                Abort();
                break;
        }
    }

    private void Resume()
    {
        // TryAutoSelect fills both auctioneerLocation and key.Path, so SetDestination below finds
        // a target.
        if (tryFindClosest && !TryAutoSelect())
        {
            state = State.Finished;
            LogWarn("No auctioneer found nearby!");
            return;
        }

        input.PressClearTarget(CancellationToken.None);
        stopMoving.Stop();
        // The route must be set before MountIfPossible, which measures navigation.TotalRoute to
        // decide on mounting.
        SetDestination();
        navigation.Resume();
        state = State.Approach;
        MountIfPossible();
    }

    private void Abort()
    {
        navigation.StopMovement();
        navigation.Stop();
        if (tryFindClosest)
        {
            key.Path = [];
            auctioneerLocation = Vector3.Zero;
        }
    }

    public override void OnEnter() => Resume();
    public override void OnExit() => Abort();

    public override void Update()
    {
        // Jumping while drowning runs even when finished.
        if (bits.Drowning())
            input.PressJump(CancellationToken.None);

        // Navigation is only driven while a trip is in progress.
        if (state != State.Finished)
            navigation.Update();

        wait.Update();
    }

    private void SetDestination()
    {
        // A configured path ends at the clerk, so its last point becomes the destination.
        if (auctioneerLocation == Vector3.Zero && key.Path.Length != 0)
            auctioneerLocation = key.Path[^1];

        if (auctioneerLocation == Vector3.Zero)
            return;

        var location = auctioneerLocation;
        // The span wraps a local copy, giving navigation a single waypoint.
        navigation.SetWayPoints(new Span<Vector3>(ref location));
    }

    private bool TryAutoSelect()
    {
        var near = auctioneerDB.GetNearest(playerReader.UIMapId.Value, playerReader.WorldPos, playerReader.Faction);
        if (near == null)
            return false;

        auctioneerLocation = near.Value;
        key.Path = [auctioneerLocation];
        LogFound(logger, auctioneerLocation);
        return true;
    }

    private void Navigation_OnNoPathFound()
    {
        // Navigation events are ignored unless approaching, so late events after Finished or
        // Interact cannot pause the goal or start a second walk.
        if (state != State.Approach || token.IsCancellationRequested)
            return;
        logger.LogError("No path to auctioneer found!");
        if (WalkIfClose()) return;
        PauseUnreachable();
    }

    private void Navigation_OnWaypointUnreachable()
    {
        if (state != State.Approach || token.IsCancellationRequested)
            return;
        logger.LogWarning("Auctioneer waypoint is unreachable");
        if (WalkIfClose()) return;
        PauseUnreachable();
    }

    /// <summary>Both positions plausible and within walking range (planar yards).</summary>
    internal static bool CanWalkToAuctioneer(Vector3 player, Vector3 auctioneer) =>
        WorldMapAreaDB.PlausibleWorld(player)
        && WorldMapAreaDB.PlausibleWorld(auctioneer)
        && player.WorldDistanceXYTo(auctioneer) <= WALK_YARDS;

    private bool WalkIfClose()
    {
        if (auctioneerLocation == Vector3.Zero) return false;

        var player = playerReader.WorldPos;
        // An implausible position returns true, so the goal is not paused on bad coordinates and
        // waits for the next navigation event.
        if (!WorldMapAreaDB.PlausibleWorld(player))
        {
            logger.LogWarning("Auctioneer waiting for restored GPS {Pos}", player);
            return true;
        }

        if (!CanWalkToAuctioneer(player, auctioneerLocation)) return false;

        // Navigation is stopped first so it does not steer against the straight-line walk.
        navigation.StopMovement();
        navigation.Stop();
        WalkStraightToAuctioneer();

        // This runs even if the eight steps end short of 5 yd. The interaction retries then decide
        // success.
        if (state == State.Approach)
            Navigation_OnDestinationReached();
        return true;
    }

    private void WalkStraightToAuctioneer()
    {
        var npcWorld = auctioneerLocation;
        // At most 8 steps of up to 2500 ms forward each, about 20 s of walking plus turns.
        for (int i = 0; i < WALK_STEP_TRIES && !token.IsCancellationRequested; i++)
        {
            var p = playerReader.WorldPos;
            float d = p.WorldDistanceXYTo(npcWorld);
            if (d <= INTERACT_YARDS) return;

            Log($"Auctioneer {d:0.0} yd away - walking straight (no navmesh)");
            float desired = SplineFollowerCore.WorldHeading(p.AsVector2(), npcWorld.AsVector2());
            var (turnLeft, turnMs) = AdhocNPCGoal.TurnToward(playerReader.Direction, desired);
            if (turnMs > 0)
            {
                input.PressFixed(turnLeft ? input.TurnLeftKey : input.TurnRightKey, turnMs, token);
                wait.Update();
            }

            input.StartForward();
            // The finally releases the forward key if the wait throws or is cancelled.
            try
            {
                wait.Until(WALK_STEP_MS,
                    () => playerReader.WorldPos.WorldDistanceXYTo(npcWorld) <= INTERACT_YARDS);
            }
            finally { input.StopForward(); }
            wait.Update();
        }
    }

    private void PauseUnreachable()
    {
        logger.LogWarning("Auctioneer unreachable; pausing auction goal for {Minutes} minutes", 30);
        // Sets a UTC deadline that CanRun checks. Reaching the clerk later resets it to MinValue.
        unavailableUntil = DateTime.UtcNow.AddMinutes(30);
        navigation.StopMovement();
        navigation.Stop();
        state = State.Finished;
    }

    private void Navigation_OnWayPointReached()
    {
        // After the first waypoint on the approach, route simplification is turned off for the
        // rest of the trip.
        if (state == State.Approach)
            navigation.SimplifyRouteToWaypoint = false;
    }

    private void Navigation_OnDestinationReached()
    {
        if (state != State.Approach || token.IsCancellationRequested)
            return;

        LogDebug("Reached auctioneer location");
        unavailableUntil = DateTime.MinValue;
        navigation.StopMovement();
        stopMoving.Stop();
        wait.Update();

        state = State.Interact;
        bool opened = bits.AuctionFrameShown();
        // Up to 3 tries, each waiting up to 2000 ms plus a 500 ms recheck, about 7.5 s in all.
        // Until returns a negative value on timeout.
        for (int i = 0; i < INTERACT_TRIES && !opened && !token.IsCancellationRequested; i++)
        {
            stopMoving.Stop();
            wait.Update();
            if (InteractWithAuctioneer())
                opened = wait.Until(OPEN_TIMEOUT, () => bits.AuctionFrameShown()) >= 0;
            if (!opened) opened = wait.Until(500, () => bits.AuctionFrameShown()) >= 0; // racey frame show
        }
        if (!opened)
        {
            LogWarn("Failed to interact with auctioneer");
            state = State.Finished;
            return;
        }
        Log("Auction window opened");

        state = State.WaitFinished;
        // If selling has not started within 5 s, the window is closed with nothing posted.
        if (wait.Until(WAIT_SELLING, () => gossipReader.AuctionSelling()) < 0)
        {
            LogDebug("Nothing to sell at auction");
            CloseAuction();
            return;
        }

        Log($"Posting auctions via key presses");
        var start = DateTime.UtcNow;
        // Posting stops on cancel, on finish, when the window closes, or after 180000 ms. At one
        // press per second at most, that is about 180 presses.
        while (!token.IsCancellationRequested &&
               !gossipReader.AuctionFinished() &&
               bits.AuctionFrameShown() &&
               (DateTime.UtcNow - start).TotalMilliseconds < POST_TIMEOUT)
        {
            input.PressRandom(AuctionPostKey);

            wait.Until(POST_KEY_INTERVAL_MS,
                () => gossipReader.AuctionFinished() || bits.NotAuctionFrameShown());
        }

        if (gossipReader.AuctionFinished())
            Log("Auction posting finished");

        CloseAuction();
    }

    private void CloseAuction()
    {
        // Escape closes the auction window. State is set to Finished only afterwards, so
        // IsFinished turns true once the window is dismissed.
        input.PressRandom(ConsoleKey.Escape);
        wait.Update();

        state = State.Finished;
    }

    private void MountIfPossible()
    {
        float dist = navigation.TotalRoute.TotalDistance(VectorExt.WorldDistanceXY);
        // Mounting needs a flag from the class or key config and an available mount. Either the
        // whole planar route length or the final point may call for it.
        if ((classConfig.UseMount || key.UseMount) && mountHandler.CanMount() &&
            (MountHandler.ShouldMount(dist) || (navigation.TotalRoute.Length != 0 && mountHandler.ShouldMount(navigation.TotalRoute[^1]))))
        {
            Log("Mounting for auction trip");
            mountHandler.MountUp();
            // Stuck detection is reset so it starts fresh after mounting.
            navigation.ResetStuckParameters();
        }
    }

    #region Logging

    private void Log(string text)
    {
        logger.LogInformation(text);
    }

    private void LogDebug(string text)
    {
        logger.LogDebug(text);
    }

    private void LogWarn(string text)
    {
        logger.LogWarning(text);
    }

    [LoggerMessage(
        EventId = 427,
        Level = LogLevel.Information,
        Message = "Found nearest auctioneer at {pos}")]
    private static partial void LogFound(ILogger logger, Vector3 pos);

    #endregion

    private enum State
    {
        Approach,
        Interact,
        WaitOpen,
        WaitFinished,
        Finished
    }
}
