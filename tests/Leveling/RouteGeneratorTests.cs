using System.Numerics;
using Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using SharedLib.Extensions;

namespace Tests.Leveling;

/// <summary>The route generator page's jobs below the page, on the shipped spawn data and the pathfinder stand-in.</summary>
/// <remarks>The program's services read the data folder setting, which another test changes for a while.</remarks>
[Collection("Static")]
public sealed class RouteGeneratorTests
{
    private static readonly DataConfig data = new(Path.Join(AppContext.BaseDirectory, DataConfig.DEFAULT_FOLDER));
    private readonly WorldMapAreaDB maps = new(data);
    private readonly RouteGenerator generator;

    public RouteGeneratorTests()
    {
        var player = new PlayerReader(maps);
        int[] cells = new int[AddonCells.COUNT];
        // At player level 3, the filter below keeps levels 0 to 5.
        cells[AddonCells.LEVEL] = 3;
        cells[AddonCells.UI_MAP_ID] = 1429;
        player.Update(cells);
        generator = new RouteGenerator(NullLogger<RouteGenerator>.Instance, data, maps, player, new PPather.StraightPather());
    }

    [Fact]
    public void Zone_RouteSampled_AndSavedAsMapPoints()
    {
        // A subzone limits the spawns to that area, and the filter keeps only the non-elite mobs
        // in the level range.
        var settings = new RouteGenSettings { Subzone = "Northshire Valley", Mobs = "Level >= PlayerLevel - 3 && Level <= PlayerLevel + 2 && !Elite" };
        var context = generator.TryBuildContext(settings);

        Assert.NotNull(context);
        Assert.Equal(("Northshire Valley", 1429, 0), (context.Target.Name, context.Target.UIMapId, context.Target.MapId));
        Assert.Equal(4, context.MatchedCreatures); // wolves, vermin, workers, thugs
        // Spawns kept plus spawns pruned always add up to the 19 matched ones.
        Assert.Equal(19, context.Polygon.Spawns.Length + context.Polygon.PrunedSpawns);
        Assert.True(context.Connectivity.ComponentCount >= 1 && context.Component >= 1);

        Vector3[] route = generator.Sample(context, settings, RouteSeed.For(42, 0, 0));
        Assert.True(route.Length > 4);
        // The route is a closed loop.
        Assert.Equal(route[0], route[^1]);
        // Consecutive points stay within a few cells; no leg jumps across the zone.
        for (int i = 1; i < route.Length; i++)
            Assert.InRange(route[i - 1].WorldDistanceXYTo(route[i]), 0f, 3 * settings.WaypointSpacingYards);
        // The same seed always gives the same route. Changing the last seed part gives a different
        // one.
        Assert.Equal(route, generator.Sample(context, settings, RouteSeed.For(42, 0, 0)));
        Assert.NotEqual(route, generator.Sample(context, settings, RouteSeed.For(42, 0, 1)));

        // What Save writes: the route on the zone's map, in percent.
        Vector3[] mapRoute = [.. route];
        maps.ToMap_FlipXY(context.Target.UIMapId, mapRoute);
        Vector3[] saved = JsonConvert.DeserializeObject<Vector3[]>(JsonConvert.SerializeObject(mapRoute))!;
        Assert.Equal(route.Length, saved.Length);
        // The saved points are map percents within Northshire's box, not world yards.
        Assert.All(saved, p => Assert.True(p.X is > 40 and < 60 && p.Y is > 30 and < 52, p.ToString()));
    }

    [Fact]
    public void Loop_IgnoresTheSeed()
    {
        // Loop mode gives the same route for any seed.
        var settings = new RouteGenSettings { Zone = "Elwynn", Mode = RouteGenMode.Loop, Stops = 3 };
        var context = generator.TryBuildContext(settings)!;
        Vector3[] route = generator.Sample(context, settings, RouteSeed.For(1, 0, 0));
        Assert.Equal(route, generator.Sample(context, settings, RouteSeed.For(2, 0, 5)));
    }

    [Fact]
    public void UnknownZone_NoSpawns_BadFilter_GiveNoContext()
    {
        // Each case fails a different way: unknown zone, a subzone with no spawns here, no mob
        // above level 60, a filter that does not parse, and a data folder without spawn data.
        Assert.Null(generator.TryBuildContext(new RouteGenSettings { Zone = "Atlantis" }));
        Assert.Null(generator.TryBuildContext(new RouteGenSettings { Zone = "Elwynn Forest", Subzone = "Valley of Trials" }));
        Assert.Null(generator.TryBuildContext(new RouteGenSettings { Zone = "Elwynn Forest", Mobs = "Level > 60" }));
        Assert.Null(generator.TryBuildContext(new RouteGenSettings { Zone = "Elwynn Forest", Mobs = "Level >" }));
        Assert.Null(new RouteGenerator(NullLogger<RouteGenerator>.Instance, new DataConfig(Path.GetTempPath()), maps,
            new PlayerReader(maps), new PPather.StraightPather()).TryBuildContext(new RouteGenSettings { Zone = "Elwynn Forest" }));
    }

    [Fact]
    public void EmptyZone_IsThePlayersZone_AndFocusDecidesWhatIsKept()
    {
        // An empty zone falls back to the player's zone 1429.
        var coverage = generator.TryBuildContext(new RouteGenSettings { Focus = RouteFocus.Coverage })!;
        Assert.Equal("Elwynn Forest", coverage.Target.Name);
        Assert.Equal(7, coverage.MatchedCreatures);
        Assert.Equal(0, coverage.Polygon.PrunedSpawns);

        // Hogger stands alone: only Coverage keeps him.
        var balanced = generator.TryBuildContext(new RouteGenSettings { Focus = RouteFocus.Balanced })!;
        Assert.Equal(1, balanced.Polygon.PrunedSpawns);
        // The one pruned spawn formed a whole cluster, so one cluster is gone.
        Assert.Equal(coverage.Polygon.ClusterCount - 1, balanced.Polygon.ClusterCount);

        // Density also drops packs under a fifth of the spawns.
        var density = generator.TryBuildContext(new RouteGenSettings { Focus = RouteFocus.Density, MinClusterShare = 0.2f })!;
        Assert.True(density.Polygon.PrunedSpawns > balanced.Polygon.PrunedSpawns);
        // Density only removes spawns: what it keeps is a subset of what Balanced keeps.
        Assert.All(density.Polygon.Spawns, s => Assert.Contains(s, balanced.Polygon.Spawns));
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("Type:Beast && Family:Wolf", true)]
    [InlineData("Name:wolf && Skinnable", true)]
    [InlineData("Name:\"Young Wolf\"", true)]
    [InlineData("Name:Kobold || Level > 5", false)]
    [InlineData("!(Level == 1) && Hostile", false)]
    [InlineData("Level + 1 == PlayerLevel - 1", true)]
    [InlineData("Elite || Rank > 0", false)]
    [InlineData("NpcId == 299 && SpawnCount >= 6", true)]
    [InlineData("Faction:Monster && !Name:Kobold", true)]
    public void MobFilter_Rules(string filter, bool youngWolf)
    {
        // The wolf is matched at player level 3. So "Level + 1 == PlayerLevel - 1" is 1 + 1 == 3 -
        // 1, and that is true.
        var wolf = new MobFilter.Mob(299, "Young Wolf", 1, 0, 6, true, true, "Beast", "Monster", "Wolf");
        Assert.Equal(youngWolf, new MobFilter(filter).Matches(wolf, 3));
    }

    [Theory]
    [InlineData("Level >")]
    [InlineData("Level = 3")]
    [InlineData("(Level > 3")]
    [InlineData("Size > 3")]
    [InlineData("Zone:Elwynn")]
    [InlineData("Name:\"Young")]
    public void MobFilter_Errors(string filter) => Assert.Throws<FormatException>(() => new MobFilter(filter));

    [Fact]
    public void Seeds_AreStable_AndApart()
    {
        Assert.Equal(RouteSeed.For(7, 0, 3), RouteSeed.For(7, 0, 3));
        int[] seeds = [RouteSeed.For(7, 0, 0), RouteSeed.For(7, 0, 1), RouteSeed.For(7, 1, 0), RouteSeed.For(8, 0, 0)];
        Assert.Equal(seeds.Length, seeds.Distinct().Count());
        // Seeds are never negative, for any of these inputs.
        Assert.All(seeds, s => Assert.True(s >= 0));
    }

    [Fact]
    public void PageServices_Resolve_AndDrawPointsWithTheirFields()
    {
        using var sp = Tests.Game.StandInGame.Services();
        Assert.NotNull(sp.GetRequiredService<RouteGenerator>());
        Assert.NotNull(sp.GetRequiredService<ILogger>());
        Assert.NotNull(sp.GetRequiredService<IMailSettingsService>());
        var options = sp.GetRequiredService<System.Text.Json.JsonSerializerOptions>();
        // The page's options write a Vector3 as its X, Y and Z fields.
        Assert.Equal("""[{"X":1,"Y":2,"Z":3}]""", System.Text.Json.JsonSerializer.Serialize(new[] { new Vector3(1, 2, 3) }, options));
    }
}
