using System.Numerics;
using Core;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Data;

public class RouteTests
{
    private static FishingPools Pools(string root)
        => new(NullLogger<FishingPools>.Instance, new DataConfig(root), new WorldMapAreaDB(TestData.Shipped));

    [Fact]
    public void FishingPools_ranks_zones_by_pools_of_a_kind()
    {
        var pools = Pools(TestData.Scratch());

        Assert.Contains(FishingPools.Spots, s => s.Has("deviate"));
        var kalimdor = pools.ZonesFor(null, 1);
        // Ranked by pool count, most first: 4, 4, 3.
        Assert.Equal([(1439, "Darkshore", 4), (1446, "Tanaris", 4), (1413, "Barrens", 3)], kalimdor.Select(z => (z.UiMapId, z.Zone, z.Nodes)));
        Assert.Equal((10, 20), (kalimdor[0].MinLevel, kalimdor[0].MaxLevel));
        Assert.Equal([1413], pools.ZonesFor("deviate", 1).Select(z => z.UiMapId));
        // Darkshore has two firefin pools: fewer than MIN_SPOTS, so no zone qualifies.
        Assert.Empty(pools.ZonesFor("firefin", 1));
        Assert.Equal([1436], pools.ZonesFor("blackmouth", 0).Select(z => z.UiMapId));
        // Every kind the fish picker offers lists a zone.
        Assert.All(FishingPools.Kinds, k => Assert.NotEmpty(new[] { 0, 1 }.SelectMany(c => pools.ZonesFor(k.Key, c))));
    }

    [Fact]
    public void FishingPools_BuildRoute_writes_a_closed_loop_from_the_pool_nearest_the_player()
    {
        var root = TestData.Scratch();
        var pools = Pools(root);

        // Player at the south end of the Westfall coast.
        var file = pools.BuildRoute(1436, "blackmouth", new Vector3(28, 55, 0));

        // The returned name is relative to the path folder and always uses a backslash. The file
        // itself is read through Path.Join.
        Assert.Equal(@"_fish\40_Westfall_pools_blackmouth.json", file);
        var points = JArray.Parse(File.ReadAllText(Path.Join(root, "path", "_fish", "40_Westfall_pools_blackmouth.json")));
        // Three pools plus the first repeated to close the loop: four points, first equal to last.
        Assert.Equal(4, points.Count);
        Assert.Equal(points[0].ToString(), points[3].ToString());
        // The route starts at the pool nearest (28, 55), hence Y close to 55.
        Assert.Equal(55.4f, points[0].Value<float>("Y"), 0.5f);
        // Too few pools of the kind, or an unknown zone: no route.
        Assert.Null(pools.BuildRoute(1436, "deviate", Vector3.Zero));
        Assert.Null(pools.BuildRoute(123, null, Vector3.Zero));
    }

    [Fact]
    public void FishingPools_ZoneSpot_picks_the_pool_nearest_the_player_or_the_zone_centre()
    {
        var pools = Pools(TestData.Scratch());

        // Inside zone 1436 the nearest pool wins, at 33 units from the player.
        Assert.Equal(new Vector3(-11033, 2000, 0), pools.ZoneSpot(1436, new Vector3(-11000, 2000, 0), 1436)!.Value.World);
        // From another zone the pools' centre is the anchor.
        Assert.Equal(new Vector3(-10683, 2050, 0), pools.ZoneSpot(1436, new Vector3(-11000, 2000, 0), 1429)!.Value.World);
        // Zone 1429 has no pools, so there is no spot.
        Assert.Null(pools.ZoneSpot(1429, Vector3.Zero, 1429));
    }

    [Fact]
    public void TourSolver_untangles_the_greedy_tour()
    {
        // Points on a circle, shuffled: the best tour is the circle, 2-opt must reach it.
        int[] order = [0, 5, 2, 7, 1, 4, 6, 3];
        // Point k sits at circle position order[k], so index order 0..7 is a tangled tour.
        var p = order.Select(i => new Vector2(MathF.Cos(i * MathF.Tau / 8), MathF.Sin(i * MathF.Tau / 8))).ToArray();
        var cost = new float[p.Length, p.Length];
        for (int i = 0; i < p.Length; i++)
            for (int j = 0; j < p.Length; j++)
                cost[i, j] = Vector2.Distance(p[i], p[j]);

        var tour = TourSolver.Solve(cost, out float greedy, out float optimised);

        Assert.Equal(0, tour[0]);
        // Sorted, the tour is 0..7: every point is visited once.
        Assert.Equal(Enumerable.Range(0, 8), tour.Order());
        // p[0] and p[4] are circle positions 0 and 1, neighbours. The perimeter is 8 × 2 sin(π/8)
        // ≈ 6.12.
        float perimeter = 8 * Vector2.Distance(p[0], p[4]);
        Assert.Equal(perimeter, optimised, 0.001f);
        Assert.Equal(optimised, TourSolver.TourCost(tour, cost), 0.001f);
        // The optimised cost must not exceed the greedy starting tour.
        Assert.True(greedy >= optimised);
    }

    [Fact]
    public void UnreachableWaypoints_drops_a_point_after_two_failures_and_keeps_it_on_file()
    {
        var route = Path.Join(TestData.Scratch(), "route.json");
        Vector3[] points = [new(0, 0, 0), new(100, 0, 0), new(200, 0, 0), new(300, 0, 0), new(400, 0, 0)];

        var first = new UnreachableWaypoints(NullLogger.Instance, route);
        // One failure is not enough to drop a point.
        Assert.False(first.RecordFailure(new Vector3(100, 0, 5)));
        // With nothing dropped, Filter hands back the same array instance.
        Assert.Same(points, first.Filter(points));
        // Within 5 yards the same point fails again (height ignored).
        Assert.True(first.RecordFailure(new Vector3(102, 1, 50)));

        // A new instance over the same route path reads the failures back from file.
        var later = new UnreachableWaypoints(NullLogger.Instance, route);
        Assert.Equal([points[0], points[2], points[3], points[4]], later.Filter(points));
        // The route is left whole when dropping would leave fewer than four points.
        later.RecordFailure(new Vector3(200, 0, 0));
        later.RecordFailure(new Vector3(200, 0, 0));
        // Dropping 200 as well would leave three points, so nothing is dropped, not even 100.
        Assert.Same(points, later.Filter(points));
    }

    [Fact]
    public void UnreachableWaypoints_starts_empty_from_an_unreadable_file()
    {
        var route = Path.Join(TestData.Scratch(), "route.json");
        // The failure file is the route path plus FILE_SUFFIX.
        File.WriteAllText(route + UnreachableWaypoints.FILE_SUFFIX, "{not json");

        var list = new UnreachableWaypoints(NullLogger.Instance, route);

        // A bad file must not throw. The list starts over, so a first failure again returns false.
        Assert.False(list.RecordFailure(Vector3.One));
    }
}
