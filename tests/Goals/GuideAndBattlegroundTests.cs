using System.Numerics;
using Core;
using Core.Goals;
using Microsoft.Extensions.Logging.Abstractions;
using PPather;
using Xunit;

namespace Tests.Goals;

[Collection("Static")]
public class GuideAndBattlegroundTests
{
    /// <summary>Job 4: a departure quest sends the character toward the step's point; with no progress for 7 s it gives up.</summary>
    [Fact]
    public void LeavesTheQuestAreaTowardTheStepsPointAndGivesUpWithoutProgress()
    {
        var kit = new GoalKit();
        var navigation = kit.Navigation();
        var goal = new LeaveQuestAreaGoal(kit.Player, kit.Bits, navigation, kit.Input, kit.Maps, kit.Wait,
            NullLogger<LeaveQuestAreaGoal>.Instance);
        Assert.True(GuideStep.Receive($"G 10-20 Durotar|{Random.Shared.Next(1000, 9999)}|33|T|33"));
        // At 50,50 of Durotar; the step's point is 2 % further north (about 70 yd).
        void At(Vector3 map) => kit.Frame(kit.Maps.ToWorld_FlipXY(1411, map), edit: d =>
        {
            (d[AddonCells.MAP_X], d[AddonCells.MAP_Y]) = ((int)(map.X * 1000), (int)(map.Y * 1000));
            (d[AddonCells.GUIDE_X], d[AddonCells.GUIDE_Y]) = (50_000, 48_000);
        });
        At(new(50, 50, 0));

        Assert.True(goal.CanRun());
        goal.OnEnter();
        Assert.Equal(new Vector2(50, 48), new Vector2(navigation.TotalRoute[^1].X, navigation.TotalRoute[^1].Y));
        goal.Update();
        Assert.Contains("down W", kit.Keys);

        At(new(50, 49.5f, 0));
        goal.Update();
        Assert.True(goal.CanRun());

        Thread.Sleep(7100);
        Assert.False(goal.CanRun());
        goal.OnExit();
        // The departure quest was used, and a new try waits its pause.
        Assert.False(goal.CanRun());
    }

    /// <summary>Job 5: steering over the pather: replans on a new target or when stuck (skipping ahead), and a fixed path.</summary>
    [Fact]
    public void BattlegroundStepsReplanOnStuckAndFollowAStaticPath()
    {
        var nav = new BattlegroundNavigation(new StraightPather());
        var now = new DateTime(2026, 1, 1);
        Vector2? next = nav.Step(now, 1460, new(10, 10), new(10, 30), now, out bool replanned);
        Assert.True(replanned);
        Assert.Equal(new Vector2(10, 13), next);
        Assert.Equal(20, nav.Route.Length);

        // Same fix, soon after: no replan.
        nav.Step(now.AddMilliseconds(100), 1460, new(10, 10.5f), new(10, 30), now, out replanned);
        Assert.False(replanned);

        nav.OnStuck();
        next = nav.Step(now.AddMilliseconds(200), 1460, new(10, 10), new(10, 30), now, out replanned);
        Assert.True(replanned);
        Assert.Equal(new Vector2(10, 16), next);

        // A pather that fails leaves no route.
        var failing = new BattlegroundNavigation(new FailingPather());
        Assert.Null(failing.Step(now, 1460, new(10, 10), new(10, 30), now, out _));
        Assert.IsType<InvalidOperationException>(failing.LastError);

        Vector2[] path = [new(0, 0), new(0, 5), new(0, 10), new(0, 15)];
        Assert.Equal(new Vector2(0, 5), nav.StaticStep(path, new(0, 1)));
        Assert.Equal(new Vector2(0, 15), nav.StaticStep(path, new(0, 11)));
        // Never back.
        Assert.Equal(new Vector2(0, 15), nav.StaticStep(path, new(0, 1)));
    }

    /// <summary>Job 5: a horn is a loud run of 600-8000 ms over the learned background, ended by quiet.</summary>
    [Fact]
    public void TheHornIsALoudRunOfTheRightLength()
    {
        using var horn = new TransportSoundListener();
        var at = new DateTime(2026, 1, 1);
        int Run(int loud, float peak = 0.5f)
        {
            int heard = 0;
            for (int i = 0; i < 60; i++) heard += horn.Feed(0.02f + i % 3 * 0.001f, at) ? 1 : 0;
            for (int i = 0; i < loud; i++) heard += horn.Feed(peak, at) ? 1 : 0;
            for (int i = 0; i < 12; i++) heard += horn.Feed(0.02f, at) ? 1 : 0;
            return heard;
        }

        Assert.Equal(1, Run(30));            // 1200 ms
        Assert.Equal(at, horn.HeardAt);
        Assert.Equal(0.5f, horn.HeardPeak);
        Assert.Equal(0, Run(10));            // 400 ms: too short
        Assert.Equal(0, Run(210));           // 8400 ms: too long
        Assert.Equal(0, Run(30, 0.04f));     // under the threshold
    }

    private sealed class FailingPather : IPPather
    {
        public Vector3[] FindMapRoute(int uiMap, Vector3 from, Vector3 to) => throw new InvalidOperationException("no mesh");
        public float[] WalkableFloors(int map, Vector3 world) => [];
    }
}
