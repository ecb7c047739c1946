using Core.Goals;
using Microsoft.Extensions.Logging;

namespace Core.GOAP;

/// <summary>
/// Runs the goals of one bot start. Each tick it reads the world state, and among the goals whose
/// preconditions hold, whose <see cref="GoapGoal.CanRun"/> is true and whose retry pause is over,
/// the cheapest one runs: <see cref="GoapGoal.OnEnter"/> when it takes over,
/// <see cref="GoapGoal.Update"/> every tick, <see cref="GoapGoal.OnExit"/> when it hands over.
/// </summary>
public sealed partial class GoapAgent
{
    private readonly ILogger logger;
    private readonly GoapGoal[] goals;
    private readonly Func<IReadOnlyDictionary<GoapKey, bool>> readState;
    private bool dead;

    public IEnumerable<GoapGoal> AvailableGoals => goals;

    public GoapGoal? CurrentGoal { get; private set; }

    public SessionStat SessionStat { get; } = new();

    public GoapAgent(ILogger logger, IEnumerable<GoapGoal> goals, Func<IReadOnlyDictionary<GoapKey, bool>> readState)
    {
        this.logger = logger;
        this.goals = goals.ToArray();
        this.readState = readState;

        // An event that a goal sends goes to every goal that listens.
        foreach (GoapGoal goal in this.goals)
            goal.GoapEvent += Broadcast;
    }

    /// <summary>The cheapest goal that may run in this state; null when none may.</summary>
    public GoapGoal? Choose(IReadOnlyDictionary<GoapKey, bool> state, DateTime now)
    {
        GoapGoal? best = null;
        foreach (GoapGoal goal in goals)
        {
            if (now < goal.RetryAfter || goal.IsFinished || !Holds(goal.Preconditions, state))
                continue;
            // CanRun is asked of every goal each tick: some keep their timers there.
            if (goal.CanRun() && (best == null || goal.Cost < best.Cost))
                best = goal;
        }
        return best;
    }

    private static bool Holds(Dictionary<GoapKey, bool> preconditions, IReadOnlyDictionary<GoapKey, bool> state)
    {
        foreach ((GoapKey key, bool value) in preconditions)
        {
            // A fact the state does not name counts as false.
            if (state.GetValueOrDefault(key) != value)
                return false;
        }
        return true;
    }

    /// <summary>One step: choose, switch if another goal won, and update the running one.</summary>
    public void Tick(DateTime now)
    {
        IReadOnlyDictionary<GoapKey, bool> state = readState();

        bool isDead = state.GetValueOrDefault(GoapKey.isdead);
        if (isDead && !dead)
            SessionStat.Deaths++;
        dead = isDead;

        GoapGoal? next = Choose(state, now);
        if (next != CurrentGoal)
        {
            CurrentGoal?.OnExit();
            CurrentGoal = next;
            if (next == null)
                return;
            LogGoal(logger, next.Name.Trim(), next.Cost);
            next.OnEnter();
        }
        if (CurrentGoal == null)
            return;

        GoapGoal goal = CurrentGoal;
        try
        {
            goal.Update();
            goal.RecordSuccessfulUpdate();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            LogFailed(logger, e, goal.Name.Trim());
            goal.RecordFailure(now);
            // Within its retry pause the goal is left; another one is chosen next tick.
            if (now < goal.RetryAfter)
            {
                goal.OnExit();
                CurrentGoal = null;
            }
        }
    }

    /// <summary>The bot stops: the running goal hears <see cref="AbortEvent"/>, then exits.</summary>
    public void Stop()
    {
        GoapGoal? goal = CurrentGoal;
        CurrentGoal = null;
        if (goal == null)
            return;
        if (goal is IGoapEventListener listener)
            listener.OnGoapEvent(new AbortEvent());
        goal.OnExit();
    }

    private void Broadcast(GoapEventArgs e)
    {
        foreach (GoapGoal goal in goals)
        {
            if (goal is IGoapEventListener listener)
                listener.OnGoapEvent(e);
        }
    }

    [LoggerMessage(EventId = 110, Level = LogLevel.Information, Message = "Goal: {Name} (cost {Cost})")]
    private static partial void LogGoal(ILogger logger, string name, float cost);

    [LoggerMessage(EventId = 111, Level = LogLevel.Warning, Message = "Goal {Name} failed")]
    private static partial void LogFailed(ILogger logger, Exception e, string name);
}
