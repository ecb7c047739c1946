using System.IO;
using Core.Database;
using Core.Goals;
using Core.GOAP;
using Core.Session;
using Game;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Core;

public sealed partial class BotController(ILogger<BotController> logger, ILoggerFactory loggerFactory, DataConfig dataConfig,
    IAddonReader addonReader, AddonBits bits, PlayerReader player, WowProcessInput wowInput, IGrindSessionDAO sessions,
    AutomationGuard automation, GameSettingsGuard gameSettings, IServiceProvider services) : IBotController, IDisposable
{
    /// <summary>How long a stop waits for the running goal to finish its step.</summary>
    public const int STOP_JOIN_MS = 5000;

    private readonly Lock sync = new();
    private volatile bool active;
    private Thread? thread;
    private CancellationTokenSource? cts;

    public bool IsBotActive => active;
    public ClassConfiguration? ClassConfig { get; private set; }
    public string? SelectedClassFilename { get; private set; }

    /// <summary>The agent of the current run, or of the last one until the next start.</summary>
    public GoapAgent? GoapAgent { get; private set; }

    public event Action? ProfileLoaded;
    public event Action? StatusChanged;

    /// <summary>Reads the profile <paramref name="filename"/> from the class folder and makes it current.</summary>
    public void LoadClassProfile(string filename)
    {
        string path = Path.Join(dataConfig.Class, filename);
        ClassConfiguration config = JsonConvert.DeserializeObject<ClassConfiguration>(File.ReadAllText(path))
            ?? throw new InvalidDataException(path);
        bool stopped;
        lock (sync)
        {
            stopped = active;
            if (active)
                Stop();
            ClassConfig = config;
            SelectedClassFilename = filename;
        }
        LogProfileLoaded(filename);
        if (stopped)
            StatusChanged?.Invoke();
        ProfileLoaded?.Invoke();
    }

    public void ToggleBotStatus(bool showNotification)
    {
        lock (sync)
        {
            if (active)
                Stop();
            else if (ClassConfig == null)
                return;
            // The licence is checked here, where every start passes: the button, the hotkey and the pages.
            else if (!LicenseService.Allowed)
            {
                LogNoLicence();
                return;
            }
            else
                Start(ClassConfig);
        }
        LogStatus(active);
        if (!active)
            TelegramNotifier.Notify(automation.Settings.TgStop && showNotification, "Бот остановлен");
        StatusChanged?.Invoke();
    }

    /// <summary>Gives the game back the settings the bot switched for its run.</summary>
    public void RestoreGameSettings() => gameSettings.Restore();

    /// <summary>
    /// A node on the minimap while walking the route in attended gathering: the bot stops, so the
    /// player gathers it.
    /// </summary>
    public void MinimapNodeFound()
    {
        if (active)
            ToggleBotStatus(false);
    }

    private void Start(ClassConfiguration config)
    {
        (GoapGoal[] goals, Wait wait) = NewRun(config);
        GoapAgent agent = new(loggerFactory.CreateLogger<GoapAgent>(), goals, new GoapWorldState(bits, player).Read);
        GoapAgent = agent;
        // The auction trip is taken once a run, when its key's requirement (full bags) holds.
        agent.AvailableGoals.OfType<AuctionGoal>().FirstOrDefault()?.OnGoapEvent(new ResumeEvent());

        GrindSessionRecorder recorder = new(sessions, player);
        recorder.Begin(config.Mode.ToString(), config.Paths.FirstOrDefault()?.PathFilename, agent.SessionStat, DateTime.UtcNow);

        CancellationToken token = cts.Token;
        thread = new Thread(() => Run(agent, wait, recorder, token)) { IsBackground = true, Name = "GoapAgent" };
        active = true;
        thread.Start();
    }

    /// <summary>A new run of <paramref name="config"/>: the goals of every mode, then the mode's own, and the run's wait.</summary>
    internal (GoapGoal[] Goals, Wait Wait) NewRun(ClassConfiguration config)
    {
        cts = new CancellationTokenSource();
        Wait wait = new(addonReader, cts);
        ConfigurableInput input = new(wowInput, config, cts);
        MountHandler mount = new(input, config, bits, player, wait);
        return ([
            new WaitGoal(loggerFactory.CreateLogger<WaitGoal>(), wait),
            new DismountSubGoal(mount),
            .. config.Mode == Mode.Fish ? [Fishing(config, input, wait)] : Array.Empty<GoapGoal>(),
            .. GatherGoals(config, input, wait),
            .. GuideGoals(config, input, wait),
            .. AuctionGoals(config, input, wait, mount),
        ], wait);
    }

    /// <summary>The fishing goal of a run, with the run's input and a walk of its own to the water; the rest comes from the services.</summary>
    private FishingGoal Fishing(ClassConfiguration config, ConfigurableInput input, Wait wait)
    {
        PlayerDirection direction = new(input, player);
        return ActivatorUtilities.CreateInstance<FishingGoal>(services, input, wait, config, direction, cts!, NewNavigation(input, direction), this);
    }

    /// <summary>
    /// Puts the bot's own macro dcFishing (/cast Fishing, in the client's language) on the first empty
    /// action bar slot that has a key, in the order 1-12, 49-58, 61-72; the fishing goal takes that
    /// slot's key (<see cref="KeyReader.AdoptOwnMacro"/>). Without a free slot nothing is placed.
    /// </summary>
    public void RequestSpellPlacement()
    {
        ActionBarTextureReader bars = services.GetRequiredService<ActionBarTextureReader>();
        int slot = Enumerable.Range(1, 12).Concat(Enumerable.Range(49, 10)).Concat(Enumerable.Range(61, 12))
            .FirstOrDefault(s => !bars.HasAction(s) && KeyReader.ResolveFromSlot(new KeyAction { Slot = s }));
        if (slot == 0)
            return;
        services.GetRequiredService<ExecGameCommand>().Run($"/run local n=GetSpellInfo(7620) or GetSpellInfo({FishingGoal.MODERN_FISHING_SPELL_ID}) " +
            $"if n then local i=GetMacroIndexByName(\"dcFishing\") if i==0 then i=CreateMacro(\"dcFishing\",134400,\"/cast \"..n) end PickupMacro(i) PlaceAction({slot}) ClearCursor() end");
        KeyReader.OwnMacroSlot = slot;
    }

    private void Stop()
    {
        active = false;
        cts?.Cancel();
        // A stop asked by the bot's own thread (a goal) cannot wait for that thread.
        if (thread != null && thread != Thread.CurrentThread)
            thread.Join(STOP_JOIN_MS);
        thread = null;
    }

    private void Run(GoapAgent agent, Wait wait, GrindSessionRecorder recorder, CancellationToken token)
    {
        int level = player.Level.Value;
        int deaths = 0;
        bool failed = false;
        try
        {
            // The addon's data must not depend on the player's rendering settings while the bot runs.
            gameSettings.Apply();
            while (!token.IsCancellationRequested)
            {
                DateTime now = DateTime.UtcNow;
                agent.Tick(now);
                if (agent.CurrentGoal == null)
                    wait.Update();

                if (agent.SessionStat.Deaths > deaths)
                {
                    deaths = agent.SessionStat.Deaths;
                    TelegramNotifier.Notify(automation.Settings.TgDeath, "Персонаж погиб");
                }
                if (player.Level.Value > level && level > 0)
                    TelegramNotifier.Notify(automation.Settings.TgLevel, $"Новый уровень: {player.Level.Value}");
                level = player.Level.Value;

                recorder.Tick(now);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            LogRunFailed(e);
            failed = true;
        }
        finally
        {
            agent.Stop();
            recorder.End(DateTime.UtcNow);
            wait.Dispose();
        }

        // The bot stopped on its own: the user hears of it.
        if (failed)
        {
            lock (sync)
            {
                if (!active || Thread.CurrentThread != thread)
                    return;
                Stop();
            }
            LogStatus(false);
            TelegramNotifier.Notify(automation.Settings.TgStop, "Бот остановлен: ошибка");
            StatusChanged?.Invoke();
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (active)
                Stop();
        }
    }

    /// <summary>The planner's cost of the auction trip: before gathering (<see cref="AutoGatherGoal.GOAL_COST"/>).</summary>
    public const float AUCTION_COST = 5f;

    private Navigation NewNavigation(ConfigurableInput input, PlayerDirection? direction = null)
        => new(loggerFactory.CreateLogger<Navigation>(), player, input, direction ?? new PlayerDirection(input, player), new StopMoving(input),
            services.GetRequiredService<IPPather>(), cts!, TimeProvider.System);

    /// <summary>
    /// Gathering: tracking switched by the bot when the profile asks for it, and the route walked for nodes.
    /// Pool fishing walks the zone's pool route with nothing to gather; the fishing goal takes over at each pool.
    /// </summary>
    private IEnumerable<GoapGoal> GatherGoals(ClassConfiguration config, ConfigurableInput input, Wait wait)
    {
        bool pools = config.Mode == Mode.Fish && config.PoolFishing;
        if (!pools && (config.Mode is not (Mode.AutoGather or Mode.AttendedGather) || config.Gather == null))
            yield break;
        GatherSettings gather = pools ? new() : config.Gather!;
        // An empty gather key gathers with Interact.
        KeyAction gatherKey = string.IsNullOrWhiteSpace(config.GatherKey)
            ? new() { Name = "Gather", Key = config.Interact.Key, Modifier = config.Interact.Modifier }
            : new() { Name = "Gather", Key = config.GatherKey };
        GatherTrackingGoal? tracking = null;
        if (gather.ManagesTracking)
        {
            // The profile names no tracking keys: the addon's call or the spells switch it.
            tracking = new GatherTrackingGoal(loggerFactory.CreateLogger<GatherTrackingGoal>(), input, player, bits, wait, gather,
                gatherKey, null!, null!, services.GetRequiredService<ExecGameCommand>(),
                services.GetRequiredService<IMinimapImageProvider>(), services.GetService<AddonConfigurator>()?.Config.Title ?? string.Empty);
            yield return tracking;
        }
        string route = dataConfig.RouteFile(config.Paths.FirstOrDefault()?.PathFilename ?? string.Empty);
        yield return new AutoGatherGoal(loggerFactory.CreateLogger<AutoGatherGoal>(), input, player, bits, wait, NewNavigation(input),
            services.GetRequiredService<IScreenImageProvider>(), services.GetRequiredService<IMinimapImageProvider>(),
            services.GetRequiredService<WorldMapAreaDB>(), gather, gatherKey, tracking, route, config.Mode == Mode.AutoGather, TimeProvider.System);
    }

    private IEnumerable<GoapGoal> GuideGoals(ClassConfiguration config, ConfigurableInput input, Wait wait)
    {
        if (config.Mode == Mode.Guide)
            yield return new LeaveQuestAreaGoal(player, bits, NewNavigation(input), input, services.GetRequiredService<WorldMapAreaDB>(),
                wait, loggerFactory.CreateLogger<LeaveQuestAreaGoal>());
    }

    /// <summary>The auction trip, when the settings sell at the auction in this mode: it goes once the bags are full.</summary>
    private IEnumerable<GoapGoal> AuctionGoals(ClassConfiguration config, ConfigurableInput input, Wait wait, MountHandler mount)
    {
        if (!automation.Settings.AuctionEnabledFor(config.Mode))
            yield break;
        BagReader bags = services.GetRequiredService<BagReader>();
        // N is the key the goal posts with.
        KeyAction key = new() { Name = AuctionGoal.KeyActionName, Key = "N", Cost = AUCTION_COST, Requirement = bags.BagsFull };
        yield return new AuctionGoal(key, loggerFactory.CreateLogger<AuctionGoal>(), input, wait, player,
            services.GetRequiredService<GossipReader>(), bits, NewNavigation(input), new StopMoving(input), config,
            services.GetRequiredService<AuctioneerDB>(), services.GetRequiredService<KnownTaxiNodes>(),
            services.GetRequiredService<WorldMapAreaDB>(),
            new NpcNameTargeting(services.GetRequiredService<ExecGameCommand>(), addonReader, wait), new CursorScan(),
            wowInput, mount, cts!);
    }

    [LoggerMessage(EventId = 100, Level = LogLevel.Information, Message = "Profile loaded: {filename}")]
    private partial void LogProfileLoaded(string filename);

    [LoggerMessage(EventId = 101, Level = LogLevel.Information, Message = "Bot active: {active}")]
    private partial void LogStatus(bool active);

    [LoggerMessage(EventId = 102, Level = LogLevel.Warning, Message = "No valid licence: the bot does not start")]
    private partial void LogNoLicence();

    [LoggerMessage(EventId = 103, Level = LogLevel.Error, Message = "The bot stopped on an error")]
    private partial void LogRunFailed(Exception e);
}
