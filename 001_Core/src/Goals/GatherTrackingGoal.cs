/*
 * Decides when to turn on herb or ore tracking and switches it by one of three routes: an addon
 * call, a key press, or a cast typed into chat. CanRun refuses while a gather path is pending,
 * while casting, in combat or with chat open, then asks Next which kind to track, and OnEnter asks
 * Next again and acts on that answer. Current and lastSwitchTick carry state between the two
 * calls. When settings.Both is on, Next alternates the two kinds and the switch interval gates
 * reruns; otherwise the goal reruns only when the wanted kind changes or after RETRACK_SECONDS.
 * OnEnter also runs the pin-hiding command once and sets the minimap zoom.
 */
using System.Diagnostics;
using Core.GOAP;
using Game;
using Microsoft.Extensions.Logging;
using SharedLib;

namespace Core.Goals;

/// <summary>Чередует поиск трав и руды.</summary>
public sealed partial class GatherTrackingGoal : GoapGoal
{
    public const float GOAL_COST = 17.5f;

    public enum Tracking
    {
        None,
        Herbs,
        Ore
    }

    /// <summary>
    /// Last kind switched to; Next reads it to alternate and CanRun compares against it. It starts
    /// as None, so the first eligible check passes.
    /// </summary>
    public Tracking Current { get; private set; } = Tracking.None;
    /// <summary>
    /// Incremented once per OnEnter, even when no route sent anything.
    /// </summary>
    public int Switches { get; private set; }

    public override float Cost => GOAL_COST;

    private readonly ILogger<GatherTrackingGoal> logger;
    private readonly ConfigurableInput input;
    private readonly PlayerReader playerReader;
    private readonly AddonBits bits;
    private readonly Wait wait;
    private readonly GatherSettings settings;
    private readonly KeyAction gatherKey;
    private readonly KeyAction herbsKey;
    private readonly KeyAction oreKey;
    private readonly ExecGameCommand chat;
    private readonly IMinimapImageProvider minimap;

    public const int RETRACK_SECONDS = 300;
    public const string CAST_ON_ONLY = "/cast !";
    private readonly string addonTitle;
    public const string ADDON_TRACK = "Track";
    public const string TRACK_ORE = "ore";
    public const string TRACK_HERBS = "herbs";
    public const int GATHER_MINIMAP_ZOOM = 3;
    /// <summary>
    /// Set on the first OnEnter, so the pin-hiding command runs only once per instance.
    /// </summary>
    private bool gatherMatePinsHidden;
    public const string HIDE_GATHERMATE_PINS =
        "/run local g=GatherMate2 if g then g.db.profile.showMinimap=false g:GetModule(\"Config\"):UpdateConfig() end";
    /// <summary>Stopwatch timestamp of the last switch; drives the switch interval and the 5-minute retrack.</summary>
    private long lastSwitchTick;

    public GatherTrackingGoal(
        ILogger<GatherTrackingGoal> logger,
        ConfigurableInput input,
        PlayerReader playerReader,
        AddonBits bits,
        Wait wait,
        GatherSettings settings,
        KeyAction gatherKey,
        KeyAction herbsKey,
        KeyAction oreKey,
        ExecGameCommand chat,
        IMinimapImageProvider minimap,
        string addonTitle)
        : base(nameof(GatherTrackingGoal))
    {
        this.logger = logger;
        this.input = input;
        this.playerReader = playerReader;
        this.bits = bits;
        this.wait = wait;
        this.settings = settings;
        this.gatherKey = gatherKey;
        this.herbsKey = herbsKey;
        this.oreKey = oreKey;
        this.chat = chat;
        this.minimap = minimap;
        this.addonTitle = addonTitle;

        AddPrecondition(GoapKey.incombat, false);
        DisplayName = "Смена поиска";
    }

    /// <summary>
    /// Switch interval floored at 5 seconds: a setting of 2 gives 5000 ms, and 12 gives 12000 ms.
    /// </summary>
    int SwitchMs => Math.Max(settings.TrackSwitchSeconds, 5) * 1000;

    /// <summary>
    /// A kind counts as wanted only when it is enabled and there is a way to switch it: an addon
    /// title, a key, or a non-blank spell. With both wanted it alternates: Current Herbs gives Ore,
    /// and None or Ore gives Herbs.
    /// </summary>
    Tracking Next()
    {
        bool hasAddon = addonTitle.Length > 0;
        bool wantHerbs = settings.Herbs && (hasAddon || herbsKey != null ||
                         !string.IsNullOrWhiteSpace(settings.TrackHerbsSpell));
        bool wantOre = settings.Ore && (hasAddon || oreKey != null ||
                       !string.IsNullOrWhiteSpace(settings.TrackOreSpell));

        if (wantHerbs && wantOre)
        {
            return Current != Tracking.Herbs ? Tracking.Herbs : Tracking.Ore;
        }

        if (wantHerbs)
        {
            return Tracking.Herbs;
        }

        return wantOre ? Tracking.Ore : Tracking.None;
    }

    public override bool CanRun()
    {
        /* Пока идёт подход к узлу — не перебиваем его. */
        if (gatherKey.Path.Length == 1 && gatherKey.Path[0] != default)
        {
            return false;
        }

        if (playerReader.IsCasting() || bits.Combat() || bits.ChatInputIsVisible())
        {
            return false;
        }

        var tracking = Next();
        // None means neither kind is both enabled and switchable.
        if (tracking == Tracking.None)
        {
            return false;
        }

        /* Одиночная цель — держим её; повторно включаем раз в 5 минут. */
        if (!settings.Both)
        {
            // Example with Ore only: runs when Current is not Ore, or once 300 s have passed since
            // the last switch.
            return Current != tracking ||
                   Stopwatch.GetElapsedTime(lastSwitchTick).TotalSeconds >= RETRACK_SECONDS;
        }

        // lastSwitchTick 0 means no switch yet, so it runs at once; otherwise it waits SwitchMs.
        // If only one kind is wanted, the same kind is re-sent every interval.
        return lastSwitchTick == 0 || Stopwatch.GetElapsedTime(lastSwitchTick).TotalMilliseconds >= SwitchMs;
    }

    public override void OnEnter()
    {
        // Recomputed rather than taken from CanRun; both read the same Current, so the answer
        // matches as long as settings have not changed in between.
        var tracking = Next();

        // Any non-Herbs value picks oreKey. After CanRun has passed, the value here is Herbs or
        // Ore, never None.
        KeyAction key = tracking == Tracking.Herbs ? herbsKey : oreKey;
        // Stamped before any command is sent, so the interval counts from the start of this
        // attempt.
        lastSwitchTick = Stopwatch.GetTimestamp();

        if (!gatherMatePinsHidden)
        {
            gatherMatePinsHidden = true;
            chat.Run(HIDE_GATHERMATE_PINS);
        }

        /* Зум 3 — пока бот не у узла. */
        var minimapSettings = minimap.MinimapSettings;
        // Skipped when the reported minimap width is 0. Zoom is set only when it differs from 3
        // and AutoGatherGoal.NearNode is false.
        if (minimapSettings.Width > 0 && minimapSettings.Zoom != GATHER_MINIMAP_ZOOM && !AutoGatherGoal.NearNode)
        {
            chat.Run($"/run Minimap:SetZoom({GATHER_MINIMAP_ZOOM})");
        }

        // Trimmed so a blank setting becomes empty and cannot reach the cast branch.
        string spell = (tracking == Tracking.Herbs ? settings.TrackHerbsSpell : settings.TrackOreSpell).Trim();
        // Route priority is addon, then key, then cast. The key is used on a kind change or when
        // there is no spell. For example, a 300 s retrack with both a key and a spell set goes
        // through the cast.
        if (addonTitle.Length > 0)
        {
            // With an addon title of T and ore, this builds /run T:Track("ore")--, where the
            // trailing -- starts a Lua comment.
            string command = $"/run {addonTitle}:{ADDON_TRACK}(\"" +
                          $"{(tracking == Tracking.Herbs ? TRACK_HERBS : TRACK_ORE)}\")--";
            chat.Run(command);
            LogSwitch(logger, tracking, command);
        }
        else if (key != null && (tracking != Current || spell.Length == 0))
        {
            input.PressRandom(key);
            LogSwitch(logger, tracking, key.ConsoleKey.ToString());
        }
        else if (spell.Length > 0)
        {
            chat.Run(CAST_ON_ONLY + spell);
            LogSwitch(logger, tracking, CAST_ON_ONLY + spell);
        }

        // Updated even when no route fired, so Next still alternates on the following call.
        Current = tracking;
        Switches++;
        wait.Update();
    }

    [LoggerMessage(320, LogLevel.Information, "Gather tracking -> {Tracking} ({How})")]
    private static partial void LogSwitch(ILogger logger, Tracking tracking, string how);
}
