using System.Numerics;
using Core;
using Core.Goals;
using Microsoft.Extensions.Logging.Abstractions;
using Tests.Bot;
using Xunit;

namespace Tests.Goals;

public class GatherGoalTests
{
    private static readonly Vector3 Start = new(-600, -4400, 10);
    private readonly GoalKit kit = new();
    private readonly MinimapScreen screen = new();
    private readonly KeyAction gatherKey = new() { Name = "Gather", Key = "G" };

    private AutoGatherGoal Goal(GatherSettings settings, GatherTrackingGoal? tracking = null, bool gatherNodes = true)
    {
        string route = Path.Combine(BotTestKit.TempDir(), "12_Durotar_vein.json");
        File.WriteAllText(route, """[{"X":50,"Y":50},{"X":52,"Y":50}]""");
        return new AutoGatherGoal(NullLogger<AutoGatherGoal>.Instance, kit.Input, kit.Player, kit.Bits, kit.Wait, kit.Navigation(),
            screen, screen, kit.Maps, settings, gatherKey, tracking, route, gatherNodes, kit.Clock);
    }

    private GatherTrackingGoal Tracking(GatherSettings settings)
        => new(NullLogger<GatherTrackingGoal>.Instance, kit.Input, kit.Player, kit.Bits, kit.Wait, settings, gatherKey, null!, null!,
            kit.Chat, screen, string.Empty);

    /// <summary>Job 2: a dot on the minimap is walked to and gathered, and the counters move.</summary>
    [Fact]
    public void ANodeOnTheMinimapIsWalkedToAndGathered()
    {
        var settings = new GatherSettings { Ore = true, ManagesTracking = true, TrackOreSpell = "Find Minerals" };
        var tracking = Tracking(settings);
        var goal = Goal(settings, tracking);
        kit.Frame(Start);
        // 15 px above and 12 px right of the minimap's centre at zoom 3 (266⅔ yd across 100 px): 39 yd north, 33 yd east.
        screen.Dot(62, 35);

        Assert.True(goal.CanRun());
        goal.OnEnter();
        goal.Update();

        Assert.Equal(1, goal.NodesFound);
        Vector3 node = Assert.NotNull(goal.CurrentNode);
        Assert.InRange(node.X - Start.X, 37.5f, 39.5f);
        Assert.InRange(Start.Y - node.Y, 32.5f, 34.5f);
        // While the node is approached the tracking is not switched.
        Assert.False(tracking.CanRun());

        // The game: the gather key starts a cast that ends a moment later, and the node is gone.
        kit.OnKey = key =>
        {
            if (key != "down G") return;
            kit.Cell(AddonCells.CAST_SPELL, 2575);
            screen.Dot(62, 35, on: false);
            _ = Task.Delay(300).ContinueWith(_ => kit.Cell(AddonCells.CAST_SPELL, 0));
        };
        kit.Frame(node);
        goal.Update();

        Assert.Equal((1, 1, 0, 0), (goal.GatherCasts, goal.OreGathered, goal.HerbsGathered, goal.NodesAbandoned));
        Assert.NotNull(goal.LastGatherUtc);
        Assert.Null(goal.CurrentNode);
        Assert.Empty(gatherKey.Path);
        Assert.True(tracking.CanRun());
    }

    /// <summary>Job 2: with herbs and ore, tracking alternates, and not before the profile's interval.</summary>
    [Fact]
    public void TrackingSwitchesBetweenHerbsAndOreAtTheInterval()
    {
        var settings = new GatherSettings { Herbs = true, Ore = true, TrackSwitchSeconds = 5, TrackHerbsSpell = "Find Herbs", TrackOreSpell = "Find Minerals" };
        var tracking = Tracking(settings);
        kit.Frame(Start);

        Assert.True(tracking.CanRun());
        tracking.OnEnter();
        Assert.Equal(GatherTrackingGoal.Tracking.Herbs, tracking.Current);
        Assert.False(tracking.CanRun());

        Thread.Sleep(5100);
        Assert.True(tracking.CanRun());
        tracking.OnEnter();

        Assert.Equal(GatherTrackingGoal.Tracking.Ore, tracking.Current);
        Assert.Equal(2, tracking.Switches);
        Assert.Contains("text /cast !Find Herbs", kit.Keys);
        Assert.Contains("text /cast !Find Minerals", kit.Keys);
    }

    /// <summary>A node not reached in time is left and not taken again; attended gathering only counts the dot.</summary>
    [Fact]
    public void ANodeNotReachedIsLeftAndAttendedGatheringOnlyCounts()
    {
        var settings = new GatherSettings { Herbs = true };
        var goal = Goal(settings);
        kit.Frame(Start);
        screen.Dot(50, 35);
        goal.OnEnter();
        goal.Update();
        Assert.NotNull(goal.CurrentNode);

        kit.Clock.Now += TimeSpan.FromMilliseconds(AutoGatherGoal.APPROACH_MS + 1);
        goal.Update();
        Assert.Equal((1, 1, 0), (goal.NodesFound, goal.NodesAbandoned, goal.GatherCasts));
        Assert.Null(goal.CurrentNode);
        Assert.Empty(gatherKey.Path);

        // The same dot is the same node: not found again.
        goal.Update();
        Assert.Equal(1, goal.NodesFound);

        var attended = Goal(settings, gatherNodes: false);
        attended.OnEnter();
        attended.Update();
        Assert.Equal(1, attended.NodesFound);
        Assert.Null(attended.CurrentNode);
        Assert.DoesNotContain("down G", kit.Keys);
    }

    [Fact]
    public void ARotatingMinimapTurnsTheDotWithTheFacing()
    {
        var goal = Goal(new GatherSettings { Ore = true });
        screen.MinimapSettings = new(MinimapScreen.WIDTH, 3, 5, true);
        // Facing west: up on the minimap is west (+Y), right is north.
        kit.Frame(Start, direction: MathF.PI / 2);
        screen.Dot(62, 35);
        goal.OnEnter();
        goal.Update();

        Vector3 node = Assert.NotNull(goal.CurrentNode);
        Assert.InRange(node.Y - Start.Y, 37.5f, 39.5f);
        Assert.InRange(node.X - Start.X, 32.5f, 34.5f);
    }
}
