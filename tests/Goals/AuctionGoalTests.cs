using System.Numerics;
using Core;
using Core.Database;
using Core.Goals;
using Core.GOAP;
using Microsoft.Extensions.Logging.Abstractions;
using Tests.Data;
using Xunit;

namespace Tests.Goals;

public class AuctionGoalTests
{
    private static readonly Vector3 Clerk = new(1676, -4456, 19);
    private readonly GoalKit kit = new();
    private readonly KeyAction key = new() { Name = AuctionGoal.KeyActionName, Cost = 5 };

    private AuctionGoal Goal()
    {
        var auctioneers = new AuctioneerDB(TestData.Shipped, kit.Maps);
        return new AuctionGoal(key, NullLogger<AuctionGoal>.Instance, kit.Input, kit.Wait, kit.Player, kit.Gossip, kit.Bits,
            kit.Navigation(), new StopMoving(kit.Input), kit.Config, auctioneers, new KnownTaxiNodes(TestData.Shipped), kit.Maps,
            new NpcNameTargeting(kit.Chat, kit, kit.Wait), new CursorScan(), null!, new MountHandler(kit.Input, kit.Config, kit.Bits, kit.Player, kit.Wait),
            kit.Cts);
    }

    /// <summary>Job 3: the nearest clerk is found and walked to, the window opened, and posting goes on until the addon says done.</summary>
    [Fact]
    public void WalksToTheNearestClerkOpensTheWindowAndPostsUntilDone()
    {
        var goal = Goal();
        // South of the clerk, facing him.
        kit.Frame(Clerk + new Vector3(-14, 0, 0));
        kit.OnKey = k =>
        {
            if (k == "text /target Auctioneer Thathung") kit.TargetName = "Auctioneer Thathung";
            // Interact opens the window and the addon starts selling; the second post finishes.
            if (k == "down F" && kit.TargetName.Length > 0) { kit.Cell(AddonCells.BITS, 1 << 8); kit.Cell(AddonCells.GOSSIP, 1); }
            if (k == "down N" && kit.Count("down N") == 2) kit.Cell(AddonCells.GOSSIP, 2);
        };

        Assert.True(goal.CanRun());
        goal.OnGoapEvent(new ResumeEvent());
        Assert.Equal([Clerk], key.Path);
        Assert.False(goal.IsFinished);

        goal.Update();
        Assert.Contains("down W", kit.Keys);

        kit.Frame(Clerk + new Vector3(-1, 0, 0));
        goal.Update();

        Assert.Equal(2, kit.Count("down N"));
        Assert.Equal("down Escape", kit.Keys.Last(k => k.StartsWith("down")));
        Assert.True(goal.IsFinished);
    }

    /// <summary>A clerk too far to walk to without a route pauses the goal; one that never opens the window ends the trip.</summary>
    [Fact]
    public void AnUnreachableClerkPausesTheGoal()
    {
        // A configured path: its last point is the clerk's place.
        key.Path = [Clerk + new Vector3(-500, 0, 0)];
        var goal = Goal();
        kit.Frame(Clerk + new Vector3(-900, 0, 0), direction: 0);
        goal.OnEnter();
        goal.Update();

        // No progress for longer than navigation waits: the waypoint is unreachable.
        kit.Clock.Now += TimeSpan.FromMilliseconds(Navigation.STUCK_MS + 1);
        goal.Update();

        Assert.True(goal.IsFinished);
        Assert.False(goal.CanRun());
        Assert.Equal("up W", kit.Keys.Last(k => k.EndsWith('W')));
        Assert.DoesNotContain(kit.Keys, k => k.StartsWith("text /target"));
    }

    [Fact]
    public void TurnsTheShorterWayAndHopsOnlyWhenFlyingSavesHalfTheWalk()
    {
        var (left, ms) = AdhocNPCGoal.TurnToward(0.1f, 0.1f + MathF.PI / 2);
        Assert.True(left);
        Assert.InRange(ms, 499, 500);
        (left, ms) = AdhocNPCGoal.TurnToward(0.1f, 0.1f - MathF.PI / 4 + MathF.Tau);
        Assert.False(left);
        Assert.InRange(ms, 249, 250);
        Assert.Equal((false, 0), AdhocNPCGoal.TurnToward(1, 1.01f));

        var nodes = new KnownTaxiNodes(TestData.Shipped);
        var horde = SharedLib.Faction.Horde;
        // Orgrimmar's clerk from the Crossroads: fly from the Crossroads to Orgrimmar.
        Vector3 crossroads = new(-441, -2596, 96);
        Assert.Equal("Orgrimmar, Durotar", TaxiNodeName.HopBeforeWalking(nodes, kit.Maps, horde, Clerk, crossroads, 1413));
        // A short walk is walked; another faction's masters do not count.
        Assert.Null(TaxiNodeName.HopBeforeWalking(nodes, kit.Maps, horde, Clerk, Clerk + new Vector3(300, 0, 0), 1411));
        Assert.Null(TaxiNodeName.HopBeforeWalking(nodes, kit.Maps, SharedLib.Faction.Alliance, Clerk, crossroads, 1413));
    }
}
