using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using GameOverlay;
using Core.GOAP;
using Microsoft.Extensions.Logging;
using SharedLib;
using SharedLib.Data;
using SharedLib.Extensions;
using SixLabors.ImageSharp;
using Microsoft.Extensions.DependencyInjection;
using Game;
using PPather;

namespace Core.Goals;

public sealed partial class FishingGoal : GoapGoal, IGoapEventListener
{
    public const float DEFAULT_COST = 20f;
    public const string FISHING_SPELL = "Fishing";
    public const int MODERN_FISHING_SPELL_ID = 131474;

    // autoLootDefault 1 loots the catch without a click in the loot window.
    // guildMemberNotify 0 hides the guild online/offline notices.
    public const string SETUP_COMMAND = "/console autoLootDefault 1";
    public const string GUILD_NOTIFY_COMMAND = "/console guildMemberNotify 0";

    // How long a cast may take to show its channel. Longer than this and the
    // spell never channeled (no pole, wrong water, player moved).
    public const int CHANNEL_START_TIMEOUT_MS = 2500;

    // Wait after the channel starts before the bobber is located.
    public const int LOCATE_MS = 1800;

    // After locating, the still scene is learned until this long into the
    // channel; then the watch for the catch splash starts.
    public const int SETTLE_MS = 2500;

    // Loot time after hooking.
    public const int AFTER_HOOK_MS = 1800;

    // No channel means the cast died (no pole, water gone, too soon, player
    // moved). Several fails in a row means the spot is burned, not the spell.
    public const int CAST_RETRY_MS = 3000;
    public const int MAX_CAST_FAILS = 6;

    /// <summary>
    /// Lure items in order of preference; the first one found in the bags is
    /// applied to the pole.
    /// </summary>
    public static readonly int[] LureItemIds =
    {
        6533, // Aquadynamic Fish Attractor
        6532, // Bright Baubles
        7307, // Flesh Eating Worm
        6530, // Nightcrawlers
        6811, // Aquadynamic Fish Lens
        6529, // Shiny Bauble
    };

    // Main hand slot (INVSLOT_MAINHAND = 16). The lure enchant lands there.
    public const int MAIN_HAND_SLOT = 16;

    // Time given to a lure to be applied before the next cast.
    public const int LURE_WAIT_MS = 6500;
    private Vector3 homeWorld;
    private int homeContinent;
    private float homeFacing;

    // Where to be to cast: the spot the first cast was made from. Further away
    // than HOME_RETURN_YARDS the character walks back; within HOME_ARRIVE_YARDS
    // it has arrived.
    public const float HOME_RETURN_YARDS = 4f;
    public const float HOME_ARRIVE_YARDS = 2f;

    // Base budget for the walk back; grows with the distance - see
    // BeginReturnHome.
    public const int HOME_RETURN_MS = 25000;

    // Beyond this the pather is used to get back, same as the way out to the
    // water. Short hops stay with the straight-line steer.
    public const float HOME_NAV_YARDS = 8f;

    // How much budget each yard of the walk back adds, and its upper limit.
    public const int HOME_RETURN_MS_PER_YARD = 400;
    public const int HOME_RETURN_MAX_MS = 150000;
    public const float HOME_FORGET_YARDS = 400f;

    /// <summary>
    /// Pool mode costs slightly less than the default cost of 20.
    /// </summary>
    public override float Cost => poolMode ? 19f : DEFAULT_COST;

    // Water search: after this many failed casts in a row the character walks
    // back to its spot, or on to the nearest known fishing spot.
    public const int WATER_SEARCH_AFTER_FAILS = 2;
    public const int WATER_MAX_SPOTS = 3;
    public const float WATER_MAX_YARDS = 2000f;
    public const int WATER_BASE_MS = 30000;
    public const int WATER_MS_PER_YARD = 500;
    private FishingPools.Spot? water;
    private int waterMs;
    private bool waterNavDone;

    // How long after entering an empty bag view is taken as not read yet
    // rather than truly empty.
    public const int BAGS_WAIT_MS = 20000;
    private DateTime enteredAt;

    // Pool mode: a known fishing pool within POOL_TRIGGER_YARDS is picked up
    // and approached until within POOL_CAST_MAX_YARDS, for at most
    // POOL_APPROACH_MS.
    public const float POOL_TRIGGER_YARDS = 24f;
    public const float POOL_CAST_MAX_YARDS = 17f;
    public const int POOL_APPROACH_MS = 4000;

    // When a pool is given up: casts without new pool fish, channels without a
    // bite, casts in total, and casts that did not start.
    public const int POOL_MISSES_TO_LEAVE = 2;
    public const int POOL_NO_BITE_TO_LEAVE = 3;
    public const int POOL_MAX_CASTS = 12;
    public const int POOL_CAST_FAILS_TO_LEAVE = 2;

    // A pool that was left goes on a cooldown.
    public const int POOL_COOLDOWN_MIN = 15;
    private readonly bool poolMode;
    private readonly EquipmentReader equipment;

    // Equipping the pole takes a moment; the check re-reads the gear this often
    // until the hand actually holds a pole.
    public const int POLE_CHECK_MS = 3000;
    private DateTime nextPoleCheck;
    private bool noPoleLogged;
    private int pendingPole;

    // What was in the main hand (16) and the off hand (17) before the pole went
    // on; put back when the goal ends.
    private int weaponMain;
    private int weaponOff;

    // Longer walks back to the spot and to the water run through Navigation.
    private readonly Navigation navigation;
    private bool homeNav;
    private int homeReturnMs = HOME_RETURN_MS;
    private readonly PlayerReader playerReader;
    private readonly PlayerDirection playerDirection;
    private readonly ConfigurableInput moveInput;
    private readonly CancellationToken token;

    // Pool mode tracking.
    private FishingPools.Spot? pool;
    private int poolFishCount;
    private int poolCasts;
    private int poolHooks;
    private int poolFishHere;
    private int poolMisses;
    private int poolNoBite;
    private int poolsVisited;
    private int poolsWithFish;
    private readonly List<(Vector3 Pos, DateTime Until)> poolCooldown = new();
    private int[] poolItems = Array.Empty<int>();
    private readonly BobberDetector detector = new();
    private readonly AudioBiteListener audio = new();
    private readonly ILogger<FishingGoal> logger;
    private readonly ConfigurableInput input;
    private readonly Wait wait;
    private readonly AddonBits bits;
    private readonly IWowScreen screen;
    private readonly BagReader bagReader;
    private readonly ExecGameCommand exec;
    private readonly ClassConfiguration classConfig;
    private readonly WowProcess process;
    private readonly GameSettingsGuard gameSettings;
    private readonly IBotController bot;

    // Fishing spots already walked to, so none is offered twice.
    private readonly List<Vector3> waterTried = new();
    private int castFails;
    private bool useClick;
    private bool lastCastByClick;
    private State state = State.Cast;
    private DateTime stateSince = DateTime.UtcNow;
    private bool located;
    private int setupGeneration = -1;
    private long lastVisibleSplash = -1; // environment tick of the last bobber HIT
    private long lastAudioSplash = -1;   // environment tick of the last audio signal
    public static volatile bool MacroWanted;
    private int casts;
    private int bites;

    // Lure state: nextLureTry spaces the attempts; lureAttempts holds each lure
    // back for two minutes after it was tried.
    private DateTime nextLureTry;

    // Fishing food: foodWaitUntil waits for the buff after eating,
    // nextFoodTry spaces the attempts.
    private DateTime foodWaitUntil;
    private DateTime nextFoodTry;

    // Next time the fishing outfit macro may be clicked.
    private DateTime nextOutfitTry;

    /// <summary>Items opened from the bags between casts.</summary>
    public static readonly int[] OpenableItemIds =
    {
        5523,
        5524,
        7973,
        15874,
        6351,
        6352,  6357,  6353,  6356,
        13874,
        20708, 21113, 6643,  6644,  6645,  6646,  6647,
        8366,
        13881, 13891, 21162, 21163, 21164, 21243,
        5335,
        11937,
        11966,
        10456,
        221371
    };

    private static readonly HashSet<int> OpenableItemIdSet = new(OpenableItemIds);

    // One item is opened at a time. If its count did not drop by the next try
    // it counts as a failure; after a few failures that item is left alone.
    public const int OPEN_RETRY_MS = 1800;
    public const int OPEN_MAX_FAILS = 3;
    private readonly Dictionary<int, int> openFails = new();
    private readonly Dictionary<int, DateTime> lureAttempts = new();
    private DateTime nextOpenTry;
    private int openingId;
    private int openingCount;

    // After this many failed casts the cast is sent by /click on the action
    // button; once that works it sticks.
    public const int CLICK_FALLBACK_AFTER = 2;
    private int lastOverlayCount;

    public FishingGoal(ILogger<FishingGoal> logger, ConfigurableInput input, Wait wait, AddonBits bits,
        IWowScreen screen, BagReader bagReader, ExecGameCommand exec, ClassConfiguration classConfig,
        WowProcess process, PlayerReader playerReader, PlayerDirection playerDirection,
        CancellationTokenSource cts, EquipmentReader equipment, Navigation navigation,
        GameSettingsGuard gameSettings, IBotController bot)
        : base(nameof(FishingGoal))
    {
        this.bot = bot;
        // MacroWanted is shared across instances; a new goal may ask for spell placement again.
        MacroWanted = false;
        this.gameSettings = gameSettings;
        this.navigation = navigation;
        this.equipment = equipment;
        this.playerReader = playerReader;
        this.playerDirection = playerDirection;
        moveInput = input;
        token = cts.Token;
        poolMode = classConfig.PoolFishing;
        this.logger = logger;
        this.input = input;
        this.wait = wait;
        this.bits = bits;
        this.screen = screen;
        this.bagReader = bagReader;
        this.exec = exec;
        this.classConfig = classConfig;
        this.process = process;

        // The goal only runs out of danger, out of combat and without damage taken.
        AddPrecondition(GoapKey.dangercombat, false);
        AddPrecondition(GoapKey.incombat, false);
        AddPrecondition(GoapKey.damagetaken, false);
    }

    public void OnGoapEvent(GoapEventArgs e)
    {
        if (e.GetType() == typeof(ResumeEvent))
        {
            // Resume picks the same way as OnEnter: the pool under way, an unfinished walk to
            // water, or a cast.
            if (poolMode && pool != null)
                SetState(State.Approach);
            else if (!poolMode && water != null && homeWorld == default)
                SetState(State.ToWater);
            else
                SetState(State.Cast);
        }
        else if (e.GetType() == typeof(AbortEvent))
        {
            StopHomeNav();
            waterNavDone = false;
            RestoreWeapons();
        }
    }

    private void RestoreWeapons()
    {
        // enteredAt is only set in OnEnter, so a default value means no pole, outfit or cast was
        // ever sent.
        if (enteredAt == default) return; // the goal never started: nothing changed
        exec.Run("/stopcasting");
        // Put the regular outfit back.
        exec.Run("/click TILTFishBack");
        // Only put things back when the pole actually went into the hand.
        if (!PoleEquipped()) return;
        // Nothing was recorded from the hands, so the addon is asked to restore the weapons
        // itself.
        if (weaponMain <= 0)
        {
            exec.Run("/run DataToColor:RestoreFishingWeapons()--");
            return;
        }
        exec.Run($"/equipslot {MAIN_HAND_SLOT} item:{weaponMain}");
        if (weaponOff > 0) exec.Run($"/equipslot 17 item:{weaponOff}");
        LogWeaponsBack(logger, weaponMain, weaponOff);
    }

    [LoggerMessage(EventId = 421, Level = LogLevel.Information, Message = "Рыбалка выключена - возвращаю оружие {Main} / {Off}")]
    private static partial void LogWeaponsBack(ILogger logger, int main, int off);

    /// <summary>Fishing pole holds the main hand.</summary>
    private bool PoleEquipped()
    {
        var mainHand = equipment.Items[MAIN_HAND_SLOT];
        return mainHand.ClassId == SharedLib.Data.ItemClass.Weapon &&
            mainHand.SubclassId == 20; // fishing pole
    }

    /// <summary>Pole to hold while casting: already in hand (nothing to do), or
    /// taken out of the bags with /equip, most valuable first. Returns true
    /// while the pole is not in hand yet.
    /// </summary>
    private bool EnsurePole()
    {
        if (PoleEquipped())
        {
            pendingPole = 0;
            noPoleLogged = false;
            return false;
        }
        // Between checks the pole counts as still on its way and the cast keeps waiting.
        if (DateTime.UtcNow < nextPoleCheck) return true;

        // Remember whatever IS in the hands - RestoreWeapons puts it back.
        int mainEntry = equipment.Items[MAIN_HAND_SLOT].Entry;
        // This runs only after PoleEquipped returned false, so the pole itself is never recorded
        // as the weapon. An empty hand keeps the earlier values.
        if (mainEntry > 0)
        {
            weaponMain = mainEntry;
            weaponOff = equipment.Items[17].Entry;
        }

        // Shortly after entering, an empty bag view means the bags were not
        // read yet.
        if (bagReader.BagItems.Count == 0
            && (DateTime.UtcNow - enteredAt).TotalMilliseconds < BAGS_WAIT_MS)
        {
            nextPoleCheck = DateTime.UtcNow.AddMilliseconds(500);
            return true;
        }
        nextPoleCheck = DateTime.UtcNow.AddMilliseconds(POLE_CHECK_MS);
        var pole = bagReader.BagItems
            .Where(b => b.Item.ClassId == SharedLib.Data.ItemClass.Weapon
                && b.Item.SubclassId == 20)
            .OrderByDescending(b => b.Item.SellPrice)
            .FirstOrDefault();
        if (pole == null)
        {
            // A pole was being equipped but is in neither the hand nor the
            // bags: have the addon rebuild its equipment queue.
            if (pendingPole > 0)
            {
                exec.Run("/run DataToColor:InitEquipmentQueue()");
                // The addon gets 12 s to rebuild its queue before the bags are searched again.
                nextPoleCheck = DateTime.UtcNow.AddSeconds(12);
                return true;
            }
            if (!noPoleLogged)
            {
                noPoleLogged = true;
                LogNoPole(logger);
            }
            return true;
        }
        // pendingPole marks an equip in flight. It is cleared as soon as the hand holds a pole.
        pendingPole = pole.Item.Entry;
        exec.Run($"/equip item:{pole.Item.Entry}");
        LogEquipPole(logger, pole.Item.Name ?? pole.Item.Entry.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    [LoggerMessage(EventId = 410, Level = LogLevel.Information, Message = "Рыбалка: надеваю удочку {Name}")]
    private static partial void LogEquipPole(ILogger logger, string name);

    [LoggerMessage(EventId = 411, Level = LogLevel.Warning, Message = "Рыбалка: удочки нет ни в руках, ни в сумках - купите удочку у торговца рыболовными товарами")]
    private static partial void LogNoPole(ILogger logger);

    public override bool CanRun()
    {
        // Outside pool mode the goal can always run, within its preconditions.
        if (!poolMode) return true;

        // Full bags or swimming: no pool run.
        if (bagReader.BagsFull() || bits.Swimming()) return false;
        if (pool != null) return true;

        pool = NearestPool();
        if (pool == null) return false;

        // A new pool starts every pool counter and castFails from zero.
        poolItems = pool.Value.FishItems().ToArray();
        poolFishCount = CountPoolFish();
        poolCasts = poolHooks = poolFishHere = poolMisses = poolNoBite = 0;
        castFails = 0;
        state = State.Approach;
        stateSince = DateTime.UtcNow;
        LogPoolFound(logger, string.Join("/", pool.Value.Kinds), (int)PoolDistance(pool.Value));
        return true;
    }

    private FishingPools.Spot? NearestPool()
    {
        var now = DateTime.UtcNow;
        // Expired cooldowns are dropped here, so the list only holds pools that are still blocked.
        poolCooldown.RemoveAll(c => c.Until <= now);
        var pos = playerReader.WorldPos;
        var map = playerReader.WorldMapArea.MapID;
        FishingPools.Spot? near = null;
        // Starting at the trigger radius means only pools strictly closer than 24 yards qualify.
        // Of those, the nearest wins.
        var nearDist = POOL_TRIGGER_YARDS;
        foreach (var s in FishingPools.Spots)
        {
            if (s.Map != map) continue;
            var d = pos.WorldDistanceXYTo(s.World);
            if (d >= nearDist) continue;
            // A pool within 5 yards of a cooled-down position counts as the same pool and is
            // skipped.
            if (poolCooldown.Any(c => c.Pos.WorldDistanceXYTo(s.World) < 5f)) continue;
            nearDist = d;
            near = s;
        }
        return near;
    }

    private float PoolDistance(FishingPools.Spot p) => playerReader.WorldPos.WorldDistanceXYTo(p.World);

    private int CountPoolFish()
    {
        var total = 0;
        foreach (var id in poolItems) total += bagReader.ItemCount(id);
        return total;
    }

    private void FacePool(FishingPools.Spot p)
    {
        var area = playerReader.WorldMapArea;
        var map = WorldMapAreaDB.ToMap_FlipXY(p.World, ref area);
        // The heading is worked out in map coordinates from the player's map position.
        var heading = DirectionCalculator.CalculateMapHeading(playerReader.MapPosNoZ, map);
        playerDirection.SetDirection(heading, token);
    }

    private void ReturnHome()
    {
        var dxy = playerReader.WorldPos.WorldDistanceXYTo(homeWorld);

        // Another continent or a taxi ride: do not walk, wait for the next tick.
        if (homeContinent != playerReader.WorldMapArea.MapID || bits.OnTaxi())
        {
            StopHomeNav();
            wait.Update();
            return;
        }

        // Navigation owns the walk once a route exists.
        if (homeNav)
        {
            // Elapsed counts from entering Return, so a fresh BeginReturnHome also restarts the
            // budget.
            if (dxy > HOME_ARRIVE_YARDS && Elapsed < homeReturnMs && !bits.Swimming() && navigation.HasWaypoint())
            {
                navigation.Update();
                wait.Update();
                return;
            }
            StopHomeNav();
            if (dxy > HOME_NAV_YARDS && Elapsed < homeReturnMs && !bits.Swimming())
            {
                // BeginReturnHome re-enters Return with a new route and a budget sized from this
                // distance.
                BeginReturnHome(dxy); // pather gave up on the stretch - try again from here
                return;
            }
        }

        if (dxy > HOME_ARRIVE_YARDS && Elapsed < homeReturnMs && !bits.Swimming())
        {
            // Straight-line steer: face home and step forward, a longer step
            // when further away.
            var area = playerReader.WorldMapArea;
            var destinationMap = WorldMapAreaDB.ToMap_FlipXY(homeWorld, ref area);
            var returnHeading = DirectionCalculator.CalculateMapHeading(playerReader.MapPosNoZ, destinationMap);
            playerDirection.SetDirection(returnHeading, token);
            moveInput.StartForward(true);
            // Steps are 600 ms beyond 10 yards and 250 ms closer in. finally releases the forward
            // key whatever happens during the wait. Cancelling the token ends the wait early.
            try { token.WaitHandle.WaitOne(dxy > 10f ? 600 : 250); }
            finally { moveInput.StopForward(true); }
            return;
        }

        // Reached only once the budget is spent or while swimming: the walk back is given up.
        if (dxy > HOME_ARRIVE_YARDS)
        {
            // Casting from here: the next channel records the new home.
            LogReturnFailed(logger, (int)dxy);
            homeWorld = default;
        }

        // Turns back to the facing recorded at the first successful cast.
        playerDirection.SetDirection(homeFacing, token);
        SetState(State.Cast);
    }

    private void BeginReturnHome(float yards)
    {
        // The walk-back budget grows 400 ms per yard. Example: 50 yards gives 25000 + 20000 =
        // 45000 ms. The 150000 ms cap is reached at about 312 yards.
        homeReturnMs = Math.Min(HOME_RETURN_MAX_MS, HOME_RETURN_MS + (int)(yards * HOME_RETURN_MS_PER_YARD));

        // Longer walks on the same continent go through the pather.
        homeNav = homeContinent == playerReader.WorldMapArea.MapID && !bits.OnTaxi() && yards > HOME_NAV_YARDS;
        if (homeNav)
        {
            navigation.Stop();
            navigation.ResetStuckParameters();
            navigation.SetWayPoints(stackalloc[] { homeWorld });
        }
        SetState(State.Return);
    }

    private bool TryGetBackToWater()
    {
        if (poolMode) return false;

        // The place the cast started is home: a fight or a graveyard run may
        // have moved the character away from it.
        if (homeWorld != default)
        {
            var away = playerReader.WorldPos.WorldDistanceXYTo(homeWorld);
            // The threshold here is 2 yards, tighter than the 4 yards Cast uses to start a walk
            // back.
            if (away > HOME_ARRIVE_YARDS || homeContinent != playerReader.WorldMapArea.MapID)
            {
                LogReturnHome(logger, (int)away);
                BeginReturnHome(away);
                return true;
            }
            playerDirection.SetDirection(homeFacing, token);
            return false;
        }
        // At most three spots are walked to per goal lifetime, the chosen spot included.
        // waterTried is never cleared.
        return waterTried.Count < WATER_MAX_SPOTS && BeginToWater();
    }

    private void StopHomeNav()
    {
        if (!homeNav) return;
        homeNav = false;
        navigation.StopMovement();
        navigation.Stop();
    }

    [LoggerMessage(EventId = 422, Level = LogLevel.Warning, Message = "Рыбалка: до места заброса не дошёл ({Yards} ярдов) - забрасываю отсюда")]
    private static partial void LogReturnFailed(ILogger logger, int yards);

    [LoggerMessage(EventId = 420, Level = LogLevel.Information, Message = "Рыбалка: отошёл от воды на {Yards} ярдов (бой или смерть) - возвращаюсь на место заброса")]
    private static partial void LogReturnHome(ILogger logger, int yards);

    private void BeginToChosenSpot()
    {
        // A zero FishSpot means no spot is configured.
        if (poolMode || classConfig.FishSpot == Vector3.Zero) return;
        if (classConfig.FishSpotMap != playerReader.WorldMapArea.MapID)
        {
            LogSpotOtherContinent(logger);
            return;
        }

        var dist = playerReader.WorldPos.WorldDistanceXYTo(classConfig.FishSpot);
        // Within 17 yards the character is already close enough to cast.
        if (dist <= POOL_CAST_MAX_YARDS) return;

        water = new FishingPools.Spot(classConfig.FishSpotMap, classConfig.FishSpot, Array.Empty<string>());
        waterTried.Add(classConfig.FishSpot);
        // The walk budget grows 500 ms per yard and has no cap. Example: 100 yards gives 30000 +
        // 50000 = 80000 ms.
        waterMs = WATER_BASE_MS + (int)(dist * WATER_MS_PER_YARD);
        waterNavDone = false;
        // Clearing home makes the first channel at the new spot record the new home.
        homeWorld = default;
        LogToChosenSpot(logger, (int)dist);
        SetState(State.ToWater);
    }

    [LoggerMessage(EventId = 429, Level = LogLevel.Information, Message = "Рыбалка: иду к выбранному месту рыбы ({Yards} ярдов)")]
    private static partial void LogToChosenSpot(ILogger logger, int yards);

    [LoggerMessage(EventId = 431, Level = LogLevel.Warning, Message = "Рыбалка: выбранная зона на другом материке - рыбачу здесь")]
    private static partial void LogSpotOtherContinent(ILogger logger);

    /// <summary>Not by water: walk to the nearest known fishing spot on this
    /// map that was not tried yet, within 2000 yards.</summary>
    private bool BeginToWater()
    {
        var pos = playerReader.WorldPos;
        var map = playerReader.WorldMapArea.MapID;
        FishingPools.Spot? near = null;
        var nearDist = WATER_MAX_YARDS;
        foreach (var s in FishingPools.Spots)
        {
            if (s.Map != map) continue;
            var d = pos.WorldDistanceXYTo(s.World);
            if (d >= nearDist) continue;
            // A spot within 30 yards of one already tried is taken as the same water.
            if (waterTried.Any(t => t.WorldDistanceXYTo(s.World) < 30f)) continue;
            nearDist = d;
            near = s;
        }
        if (near == null) { LogNoWater(logger, (int)WATER_MAX_YARDS); return false; }

        water = near;
        waterTried.Add(near.Value.World);
        // Same budget rule as for the chosen spot: 30 s plus 500 ms per yard, counted from
        // entering ToWater.
        waterMs = WATER_BASE_MS + (int)(nearDist * WATER_MS_PER_YARD);
        waterNavDone = false;
        castFails = 0;
        LogToWater(logger, (int)nearDist, waterTried.Count, WATER_MAX_SPOTS);
        SetState(State.ToWater);
        return true;
    }

    /// <summary>Walk to the chosen spot's water, then hand over to casting
    /// facing it. Travel goes through Navigation, with a straight-line walk
    /// once the route runs out. Backs off when the walk ended swimming.</summary>
    private void ToWater()
    {
        if (water is not FishingPools.Spot p)
        {
            SetState(State.Cast);
            return;
        }

        var distance = playerReader.WorldPos.WorldDistanceXYTo(p.World);
        // The pool cast range of 17 yards doubles as the arrival distance for water.
        if (distance > POOL_CAST_MAX_YARDS && Elapsed < waterMs && !bits.Swimming())
        {
            if (!waterNavDone)
            {
                // homeNav is shared by the walk home and the walk to water, so StopHomeNav ends
                // either one.
                if (!homeNav)
                {
                    homeNav = true;
                    navigation.Stop();
                    navigation.ResetStuckParameters();
                    navigation.SetWayPoints(stackalloc[] { p.World });
                }
                if (navigation.HasWaypoint())
                {
                    navigation.Update();
                    wait.Update();
                    return;
                }
                // The route ran out with the spot still out of range - finish
                // with the straight-line walk.
                StopHomeNav();
                // Marked done so the route is not set up again. From here on the walk is 300 ms
                // straight-line steps.
                waterNavDone = true;
            }
            FacePool(p);
            moveInput.StartForward(true);
            try { token.WaitHandle.WaitOne(300); }
            finally { moveInput.StopForward(true); }
            return;
        }

        StopHomeNav();
        // The walk ended in the water: back up 800 ms before casting.
        if (bits.Swimming())
        {
            moveInput.StartBackward(true);
            try { token.WaitHandle.WaitOne(800); }
            finally { moveInput.StopBackward(true); }
        }
        LogAtWater(logger, (int)distance);
        FacePool(p);
        SetState(State.Cast);
    }

    [LoggerMessage(EventId = 423, Level = LogLevel.Information, Message = "Рыбалка: тут не вода - иду к ближайшему месту рыбы в {Yards} ярдах (попытка {N} из {Max})")]
    private static partial void LogToWater(ILogger logger, int yards, int n, int max);

    [LoggerMessage(EventId = 424, Level = LogLevel.Information, Message = "Рыбалка: у воды ({Yards} ярдов до места рыбы) - забрасываю")]
    private static partial void LogAtWater(ILogger logger, int yards);

    [LoggerMessage(EventId = 425, Level = LogLevel.Warning, Message = "Рыбалка: тут не вода, а известных мест рыбы ближе {Yards} ярдов нет")]
    private static partial void LogNoWater(ILogger logger, int yards);

    private void Approach()
    {
        if (pool is not FishingPools.Spot p) return;
        // The approach lasts at most 4 s. After that the cast is made from wherever the character
        // stands.
        if (PoolDistance(p) > POOL_CAST_MAX_YARDS && Elapsed < POOL_APPROACH_MS && !bits.Swimming())
        {
            FacePool(p);
            moveInput.StartForward(true);
            try { token.WaitHandle.WaitOne(300); }
            finally { moveInput.StopForward(true); }
            return;
        }
        // Reached after the approach ends, whether in range, out of time or swimming.
        if (bits.Swimming())
        {
            // Deep water is no fishing spot - leave the pool.
            LeavePool("вода глубокая - заплыл");
            return;
        }
        FacePool(p);
        SetState(State.Cast);
    }

    private void JudgePool()
    {
        if (!poolMode || pool == null) return;
        var now = CountPoolFish();
        // Judged after every hook. A rise in the pool's fish count is a hit; no rise is a miss.
        // Two misses in a row leave the pool.
        if (now > poolFishCount)
        {
            poolFishHere++;
            poolMisses = 0;
        }
        else poolMisses++;
        poolFishCount = now;

        if (poolMisses >= POOL_MISSES_TO_LEAVE)
        {
            LeavePool(poolFishHere == 0 ? "лунки нет - рыба не та" : "лунка выловлена");
            return;
        }
        // poolCasts counts every cast sent, including casts that never channeled.
        if (poolCasts >= POOL_MAX_CASTS) LeavePool("хватит забросов");
    }

    private void LeavePool(string why)
    {
        if (pool is not FishingPools.Spot p) return;
        poolsVisited++;
        if (poolFishHere > 0) poolsWithFish++;
        LogPoolLeave(logger, why, poolFishHere, poolCasts, poolsWithFish, poolsVisited);
        // The pool is blocked for 15 minutes, and NearestPool skips it until then.
        poolCooldown.Add((p.World, DateTime.UtcNow.AddMinutes(POOL_COOLDOWN_MIN)));
        pool = null;
        audio.Stop();
        SetState(State.Cast);
    }

    [LoggerMessage(EventId = 408, Level = LogLevel.Information, Message = "Рыбалка по лункам: место лунки ({Kinds}) в {Yards} ярдах - подхожу")]
    private static partial void LogPoolFound(ILogger logger, string kinds, int yards);

    [LoggerMessage(EventId = 409, Level = LogLevel.Information, Message = "Рыбалка по лункам: ухожу - {Why}; рыбы лунки {Fish} за {Casts} забросов (лунок с рыбой {WithFish} из {Visited})")]
    private static partial void LogPoolLeave(ILogger logger, string why, int fish, int casts, int withFish, int visited);

    public override void OnEnter()
    {
        screen.Enabled = true;

        // Client setup runs again whenever the settings guard's generation changes.
        if (setupGeneration != gameSettings.Generation)
        {
            setupGeneration = gameSettings.Generation;
            exec.Run(SETUP_COMMAND);

            // Let the addon set the client up for fishing, with the name of
            // the interact key.
            var (_, dataKeyName) = BindingCheck.KeyNames(classConfig.Interact.Key);
            // The interact key name goes into a quoted Lua string argument.
            exec.Run($"/run DataToColor:EnableFishingSettings(\"{dataKeyName}\")");

            // Guild online/offline notices off. Applied once per game settings
            // generation.
            exec.Run(GUILD_NOTIFY_COMMAND);
        }

        // The chosen-spot walk is only started on the first entry.
        if (enteredAt == default) 
        { 
            enteredAt = DateTime.UtcNow; 
            BeginToChosenSpot(); 
        }

        // Bite detection by sound, attached once.
        if (!audio.Attached)
        {
            var hooked = audio.Attach(process.Id);
            LogAudio(logger, hooked
                ? "слушаю звук игры - поклёвка по всплеску"
                : "звук игры не найден (выключен?) - поклёвка только по картинке");
        }
        // Stopped survives re-entry, and Update has no case for it, so a stopped goal does nothing
        // more.
        if (state != State.Stopped)
        {
            if (poolMode && pool != null)
            {
                SetState(State.Approach);
                return;
            }
            if (!poolMode && water is not null && homeWorld == default)
            {
                waterNavDone = false;
                SetState(State.ToWater);
                return;
            }
            // Returning to the goal more than 4 yards from home starts the walk back.
            if (!poolMode && homeWorld != default
                && playerReader.WorldPos is var pos && pos.WorldDistanceXYTo(homeWorld) > HOME_RETURN_YARDS)
            {
                var away = pos.WorldDistanceXYTo(homeWorld);
                LogReturnHome(logger, (int)away);
                BeginReturnHome(away);
                return;
            }
            SetState(State.Cast);
        }
    }

    public override void OnExit()
    {
        StopHomeNav();
        audio.Stop();
        detector.Reset();
        RestoreWeapons();
    }

    public override void Update()
    {
        switch (state)
        {
            case State.Approach:
                Approach();
                break;
            case State.Return:
                ReturnHome();
                break;
            case State.ToWater:
                ToWater();
                break;
            case State.Cast:
                Cast();
                break;
            case State.WaitChannel:
                WaitChannel();
                break;
            case State.Settle:
                Settle();
                break;
            case State.Watch:
                Watch();
                break;
            case State.AfterHook:
                TryOpenCatch();
                // Opening catches during the loot time. JudgePool runs after the state change
                // because leaving a pool sets Cast again itself.
                if (Elapsed > AFTER_HOOK_MS)
                {
                    SetState(State.Cast);
                    JudgePool();
                }
                break;
            case State.Lure:
                if (Elapsed > LURE_WAIT_MS) SetState(State.Cast);
                break;
        }
        wait.Update();
    }

    private void Cast()
    {
        // In pool mode the goal only casts while a pool is held.
        if (poolMode && pool is null) return;

        if (!poolMode && homeWorld != default)
        {
            var pos = playerReader.WorldPos;
            if (homeContinent != playerReader.WorldMapArea.MapID ||
                pos.WorldDistanceXYTo(homeWorld) > HOME_RETURN_YARDS)
            {
                BeginReturnHome(pos.WorldDistanceXYTo(homeWorld));
                return;
            }
        }

        // Open catches from the bags between casts.
        if (!bits.Channeling() && TryOpenCatch())
        {
            stateSince = DateTime.UtcNow;
            return;
        }

        // Full bags: further catches cannot be looted - stop.
        if (bagReader.BagsFull() && !poolMode)
        {
            LogBagsFull(logger);
            SetState(State.Stopped);
            return;
        }

        // Already channeling: watch that cast instead of casting again.
        if (bits.Channeling())
        {
            SetState(State.Settle);
            return;
        }
        var now = DateTime.UtcNow;

        // Put on the fishing outfit when its gear is available.
        if (equipment.FishingGearAvailable && now >= nextOutfitTry)
        {
            // The outfit click is sent at most every 5 s. Each click uses up this pass without
            // casting.
            nextOutfitTry = now.AddSeconds(5);
            exec.Run("/click TILTFishDress");
            return;
        }

        // Eat the fishing food and wait for its buff.
        var food = equipment.FishingFood;
        // For 12 s after eating no cast is made, to let the buff land. Eating is retried at most
        // every 40 s.
        if (food > 0 && now < foodWaitUntil) return;
        if (food > 0 && now >= nextFoodTry && bagReader.HasItem(food))
        {
            exec.Run($"/use item:{food}");
            foodWaitUntil = now.AddSeconds(12);
            nextFoodTry = now.AddSeconds(40);
            logger.LogInformation("Рыбалка: ем предмет {Food}, жду баф рыбалки", food);
            return;
        }

        // The pole goes into the hand before the cast.
        if (EnsurePole())
        {
            stateSince = DateTime.UtcNow;
            return;
        }

        // Fishing is cast through its action bar key.
        var cast = FishingAction();

        // A fishing action without a key: ask once for the spell to be placed
        // on the bars.
        if (cast != null && cast.ConsoleKey == 0 && !MacroWanted)
        {
            MacroWanted = true;
            LogMacroFallback(logger);
            bot.RequestSpellPlacement();
        }

        if (cast == null || cast.ConsoleKey == 0)
        {
            // No way to cast: stay in this goal and log it every few seconds.
            if (Elapsed > CAST_RETRY_MS)
            {
                LogNoSpell(logger);
                stateSince = DateTime.UtcNow;
            }
            return;
        }

        // A channel may have started since the check above: do not cast twice.
        if (bits.Channeling())
        {
            SetState(State.Settle);
            return;
        }

        if (TryApplyLure()) return;

        // The mask and the baseline are taken before the key press, so the baseline scene is
        // without the new bobber.
        UpdateOverlayMask();
        detector.Baseline(screen.ScreenImage, screen.ScreenRect);

        lastCastByClick = false;
        // After repeated failed casts, or once a click has worked, the cast
        // goes through /click on the action button.
        var button = useClick || castFails >= CLICK_FALLBACK_AFTER
            ? ActionButtonName(cast.Slot)
            : null;
        if (button is not null)
        {
            exec.Run($"/click {button}");
            lastCastByClick = true;
        }
        else
        {
            input.PressRandom(cast);
        }
        casts++;
        poolCasts++;

        SetState(State.WaitChannel);
    }

    private void WaitChannel()
    {
        if (bits.Channeling())
        {
            // Home is taken at the first channel that starts, with the facing used for later
            // returns.
            if (!poolMode && homeWorld == default)
            {
                homeContinent = playerReader.WorldMapArea.MapID;
                homeWorld = playerReader.WorldPos;
                homeFacing = playerReader.Direction;
                water = null; // arrived: the cast worked from here
            }
            castFails = 0;
            // The |= keeps click mode once it has worked.
            useClick |= lastCastByClick;
            SetState(State.Settle);
            return;
        }

        if (Elapsed > CHANNEL_START_TIMEOUT_MS)
        {
            castFails++;
            LogCastFailed(logger, castFails);
            // In pool mode two failed casts leave the pool before any water search.
            if (poolMode && castFails >= POOL_CAST_FAILS_TO_LEAVE)
            {
                LeavePool("заброс не начинается - не та вода");
                return;
            }
            // Repeated failed casts: walk back to the spot, or on to water.
            if (castFails >= WATER_SEARCH_AFTER_FAILS && TryGetBackToWater()) return;
            if (castFails >= MAX_CAST_FAILS)
            {
                LogGiveUp(logger);
                SetState(State.Stopped);
                return;
            }
            SetState(State.Cast);
        }
    }

    [LoggerMessage(EventId = 371, Level = LogLevel.Information, Message = "Рыбалка: канал закончился без поклёвки (кадров {Frames}) - новый заброс")]
    private static partial void LogNoBite(ILogger logger, int frames);

    [LoggerMessage(EventId = 372, Level = LogLevel.Warning, Message = "Рыбалка: заброс не начался ({N}) - нет удочки, не та вода или клавиша")]
    private static partial void LogCastFailed(ILogger logger, int n);

    [LoggerMessage(EventId = 373, Level = LogLevel.Error, Message = "Рыбалка: 6 неудачных забросов подряд - останавливаюсь. Встаньте лицом к воде с удочкой в руках")]
    private static partial void LogGiveUp(ILogger logger);

    [LoggerMessage(EventId = 374, Level = LogLevel.Warning, Message = "Рыбалка: «Рыбная ловля» не найдена на панели и не поставлена - нет навыка или свободного слота")]
    private static partial void LogNoSpell(ILogger logger);

    [LoggerMessage(EventId = 419, Level = LogLevel.Information, Message = "Рыбалка: ставлю на панель собственный макрос dcFishing")]
    private static partial void LogMacroFallback(ILogger logger);

    /// <summary>Waits <c>LOCATE_MS</c>, locates the bobber once, then learns
    /// the still scene until <c>SETTLE_MS</c> has passed, so Watch measures
    /// the catch splash against the still surface.</summary>
    private void Settle()
    {
        // located is cleared by SetState(Settle), so every cast locates the bobber once.
        if (Elapsed < LOCATE_MS) return;

        if (!located)
        {
            located = true;
            var found = detector.Locate(screen.ScreenImage, screen.ScreenRect);
            LogLocate(logger, found
                ? $"поплавок у {detector.Splash.X},{detector.Splash.Y}"
                : "поплавок не найден - смотрю всю область");
            // Returning here means learning starts on the next pass, not on the same frame as
            // locating.
            return;
        }

        detector.Learn(screen.ScreenImage, screen.ScreenRect);
        if (Elapsed > SETTLE_MS)
            SetState(State.Watch);
    }

    [LoggerMessage(EventId = 379, Level = LogLevel.Information, Message = "Рыбалка: {What}")]
    private static partial void LogLocate(ILogger logger, string what);

    [LoggerMessage(EventId = 375, Level = LogLevel.Warning, Message = "Рыбалка: сумки полны - останавливаюсь")]
    private static partial void LogBagsFull(ILogger logger);

    [LoggerMessage(EventId = 376, Level = LogLevel.Information, Message = "Рыбалка: надеваю приманку {ItemId}")]
    private static partial void LogLure(ILogger logger, int itemId);

    /// <summary>
    /// Applies a lure before casting when the main hand has no temporary
    /// enchant: the first lure in the bags that was not tried in the last two
    /// minutes wins this pass.
    /// </summary>
    private bool TryApplyLure()
    {
        // A temporary enchant on the main hand counts as a lure in place.
        if (bits.MainHandTempEnchant() || DateTime.UtcNow < nextLureTry) return false;

        foreach (var itemId in LureItemIds)
        {
            if (!bagReader.HasItem(itemId)) continue;
            if (lureAttempts.TryGetValue(itemId, out var retryAfter) && DateTime.UtcNow < retryAfter) continue;

            exec.Run($"/use item:{itemId}");
            // The lure taken up by the first /use is applied to the main hand slot.
            exec.Run($"/use {MAIN_HAND_SLOT}");
            LogLure(logger, itemId);
            // Each lure is held back 2 minutes after a try, so one that fails to apply does not
            // block the others.
            lureAttempts[itemId] = DateTime.UtcNow.AddMinutes(2);
            nextLureTry = DateTime.UtcNow.AddMilliseconds(LURE_WAIT_MS);
            SetState(State.Lure);
            return true;
        }

        // No lure to apply: look again in a while.
        nextLureTry = DateTime.UtcNow.AddMinutes(2);
        return false;
    }

    /// <summary>Action bar slot to the name of its button, for /click.
    /// Slots outside the mapped bars give null.</summary>
    public static string? ActionButtonName(int slot) => slot switch
    {
        >= 1 and <= 12 => $"ActionButton{slot}",
        >= 25 and <= 36 => $"MultiBarRightButton{slot - 24}",
        >= 37 and <= 48 => $"MultiBarLeftButton{slot - 36}",
        >= 49 and <= 60 => $"MultiBarBottomRightButton{slot - 48}",
        >= 61 and <= 72 => $"MultiBarBottomLeftButton{slot - 60}",
        _ => null
    };

    /// <summary>Masks the windows lying over the game, in capture coordinates,
    /// so the detector does not watch them; logs when their count changes. A
    /// failing window query clears the mask.</summary>
    private void UpdateOverlayMask()
    {
        try
        {
            var capture = screen.ScreenRect;
            var rects = OverlayWindows.Above(process.MainWindowHandle);
            for (var i = 0; i < rects.Count; i++)
            {
                var r = rects[i];
                // Converts window rectangles from screen to capture coordinates. Example: a window
                // at 500,300 with the capture at 100,50 gives 400,250.
                rects[i] = new Rectangle(r.X - capture.X, r.Y - capture.Y, r.Width, r.Height);
            }
            detector.SetMask(rects);
            // Logged only when the count is nonzero and differs from the last pass.
            if (rects.Count > 0 && rects.Count != lastOverlayCount) LogOverlays(logger, rects.Count);
            lastOverlayCount = rects.Count;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ExternalException)
        { detector.SetMask(Array.Empty<Rectangle>()); }
    }

    /// <summary>The Fishing action of the class configuration's Fish
    /// sequence. Without a key, the bot's own macro is adopted for it.</summary>
    private KeyAction? FishingAction()
    {
        foreach (var a in classConfig.Fish.Sequence)
        {
            if (a.Name.Equals(FISHING_SPELL, StringComparison.OrdinalIgnoreCase))
            {
                // A Fishing action without a key is given the bot's own macro before it is
                // returned.
                if (a.ConsoleKey == 0) KeyReader.AdoptOwnMacro(a);
                return a;
            }
        }
        return null;
    }

    /// <summary>
    /// Counts from the last SetState or from an explicit reset of stateSince.
    /// </summary>
    private double Elapsed => (DateTime.UtcNow - stateSince).TotalMilliseconds;

    private void SetState(State s)
    {
        // Listening starts with Settle; bites count once Watch arms it. Any
        // other state stops it.
        if (s == State.Settle)
        {
            located = false;
            if (audio.Attached) audio.Start();
        }
        else if (s == State.Watch)
        {
            audio.Armed = true;
        }
        else audio.Stop();
        state = s;
        stateSince = DateTime.UtcNow;
    }

    private void Watch()
    {
        if (!bits.Channeling())
        {
            // The channel ended without a hook, so the cast is over.
            if (audio.Attached && audio.HasSignal) LogNoBiteAudio(logger, audio.MaxArmedPeak, audio.Background, audio.Threshold); else LogNoBite(logger, detector.Frames);
            SetState(State.Cast);
            // Three channels in a row without a bite leave the pool. A hook resets the count.
            if (poolMode && pool != null && ++poolNoBite >= POOL_NO_BITE_TO_LEAVE)
                LeavePool("нет поклёвок - поплавок мимо лунки");
            return;
        }

        string presenceNote;
        if (audio.Attached && audio.HasSignal)
        {
            // A bite needs the splash sound and, once the bobber is located,
            // the picture as well - both within the last 240 ms.
            if (detector.Located && detector.Detect(screen.ScreenImage, screen.ScreenRect))
                lastVisibleSplash = Environment.TickCount64;
            if (audio.TakeBite())
                lastAudioSplash = Environment.TickCount64;

            var tick = Environment.TickCount64;
            // A bite needs a splash sound in the last 240 ms. Once the bobber is located, it also
            // needs a picture hit in the same window. Example: sound at tick 1000, picture at
            // 1100, checked at 1200: both are within 240 ms, so it hooks. Checked at 1300, the
            // sound is 300 ms old and the pass waits. With no located bobber the sound alone is
            // enough.
            if (lastAudioSplash < 0 || tick - lastAudioSplash > 240
                || detector.Located && (lastVisibleSplash < 0 || tick - lastVisibleSplash > 240))
                return;

            // Clearing the sound tick lets one splash sound hook only once. The picture tick is
            // kept and simply ages out of the window.
            lastAudioSplash = -1;
            presenceNote = $"звук {audio.LastPeak:0.000} при фоне {audio.Background:0.000}";
        }
        else
        {
            if (!detector.Detect(screen.ScreenImage, screen.ScreenRect))
                return;
            presenceNote = $"картинка, блоков {detector.LastHotBlocks}";
        }

        bites++;
        poolNoBite = 0;
        // A random delay of 0 to 300 ms inclusive before the interact key.
        var nudge = Random.Shared.Next(301);
        wait.Fixed(nudge);
        input.PressInteract();
        LogHook(logger, $"клавиша взаимодействия, задержка {nudge} мс", presenceNote, bites, casts);
        SetState(State.AfterHook);
    }

    [LoggerMessage(EventId = 370, Level = LogLevel.Information, Message = "Рыбалка: подсечка ({How}), поклёвка по: {Why}; поклёвок {Bites} из {Casts} забросов")]
    private static partial void LogHook(ILogger logger, string how, string why, int bites, int casts);

    [LoggerMessage(EventId = 382, Level = LogLevel.Information, Message = "Рыбалка: канал закончился без поклёвки - самый громкий звук {Max:0.000} при фоне {Bg:0.000}, порог {Thr:0.000}")]
    private static partial void LogNoBiteAudio(ILogger logger, float max, float bg, float thr);

    [LoggerMessage(EventId = 381, Level = LogLevel.Information, Message = "Рыбалка: {What}")]
    private static partial void LogAudio(ILogger logger, string what);

    /// <summary>Opens one catch item from the bags. True while an item is
    /// being opened or a loot window is showing.</summary>
    private bool TryOpenCatch()
    {
        // No opening during combat.
        if (bits.Combat()) return false;
        // An open loot window counts as busy.
        if (bits.LootFrameShown()) return true;

        var now = DateTime.UtcNow;
        // Within the retry window this reports busy only while an item is waiting to be checked.
        if (now < nextOpenTry) return openingId != 0;

        if (openingId != 0)
        {
            // The count did not drop: that open failed.
            if (bagReader.ItemCount(openingId) >= openingCount)
                openFails[openingId] = openFails.GetValueOrDefault(openingId) + 1;
            else
                openFails.Remove(openingId);
            openingId = 0;
        }

        var jar = bagReader.BagItems
            .FirstOrDefault(b => !b.IsLocked && IsOpenable(b.Item) && openFails.GetValueOrDefault(b.Item.Entry) < OPEN_MAX_FAILS);
        if (jar == null) return false;
        openingId = jar.Item.Entry;
        openingCount = bagReader.ItemCount(openingId);
        nextOpenTry = now.AddMilliseconds(OPEN_RETRY_MS);
        exec.Run($"/use {jar.Bag} {jar.Slot}");
        // Only the first try of an item is logged, not its retries.
        if (openFails.GetValueOrDefault(openingId) == 0)
            LogOpen(logger, jar.Item.Name ?? openingId.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    [LoggerMessage(EventId = 426, Level = LogLevel.Information, Message = "Открываю из сумки: {Name}")]
    private static partial void LogOpen(ILogger logger, string name);

    /// <summary>Catch to open: the listed item ids, or a miscellaneous or key
    /// item whose name looks like a clam.</summary>
    private static bool IsOpenable(SharedLib.Item item)
    {
        if (OpenableItemIdSet.Contains(item.Entry)) return true;
        // The class test groups before the && so that either class still needs a clam-like name.
        return (item.ClassId is SharedLib.Data.ItemClass.Miscellaneous or SharedLib.Data.ItemClass.KeyItem && NameLooksLikeClam(item.Name));
    }

    private static bool NameLooksLikeClam(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // The English match needs the word " Clam" at the end. Russian names are matched by word
        // stem.
        if (name.EndsWith(" Clam", StringComparison.OrdinalIgnoreCase)) return true;
        return name.Contains("моллюск", StringComparison.OrdinalIgnoreCase)
            || name.Contains("ракуш", StringComparison.OrdinalIgnoreCase);
    }

    [LoggerMessage(EventId = 380, Level = LogLevel.Information, Message = "Рыбалка: окон поверх игры {Count} - их область не смотрю (лучше отодвинуть окно бота от воды)")]
    private static partial void LogOverlays(ILogger logger, int count);

    private enum State
    {
        Approach, Return, ToWater, Cast, WaitChannel, Settle, Watch, AfterHook, Lure, Stopped
    }
}
