using System.Numerics;
using Core;
using Game;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Tests.Game;
using Xunit;

namespace Tests.Data;

/// <summary>The stand-in game, with GatherMate2's saved variables and data files in its folders.</summary>
[Collection("Static")]
public sealed class GatherMateRoutesTests : IDisposable
{
    private readonly string root = TestData.Scratch();
    private readonly StandInGame game = new();
    private readonly GatherMateRoutes routes;

    // x and y in hundredths of a percent, packed as the add-on stores them.
    private static string Node(float x, float y, int id) => $"\t\t[{(long)(x * 100) * 1_000_000 + (long)(y * 100) * 100}] = {id},\n";
    private static string Db(string name, params (int Map, string Nodes)[] zones)
        => $"{name} = {{\n" + string.Concat(zones.Select(z => $"\t[{z.Map}] = {{\n{z.Nodes}\t}},\n")) + "}\n";

    public GatherMateRoutesTests()
    {
        var saved = Path.Join(game.Dir, "WTF", "Account", "TILT", "SavedVariables");
        var data = Path.Join(game.Dir, "Interface", "AddOns", "GatherMate2_Data", "Era");
        Directory.CreateDirectory(data);
        // Elwynn: three copper veins of the player's own, three more in the data file plus a
        // duplicate of one of them 0.1 % away; herbs in the data file.
        File.WriteAllText(Path.Join(saved, GatherMateRoutes.SAVED_VARIABLES_FILE),
            Db(GatherMateRoutes.MINE_DB, (1429, Node(40, 60, 201) + Node(45, 62, 201) + Node(50, 58, 201))));
        File.WriteAllText(Path.Join(data, GatherMateRoutes.DATA_MINE_FILE),
            Db(GatherMateRoutes.DATA_MINE_DB,
                (1429, Node(55, 70, 201) + Node(42, 75, 201) + Node(58, 66, 201) + Node(40.1f, 60, 201)),
                (1432, Node(30, 40, 201) + Node(32, 44, 201) + Node(34, 48, 201) + Node(36, 52, 201) + Node(38, 56, 201) + Node(40, 60, 201)),
                (1436, Node(40, 40, 202) + Node(42, 45, 202) + Node(44, 50, 202) + Node(46, 55, 202) + Node(48, 60, 202)),
                (1426, Node(30, 30, 201) + Node(32, 32, 201) + Node(34, 34, 201)),
                (1411, Node(50, 50, 201) + Node(52, 52, 201) + Node(54, 54, 201) + Node(56, 56, 201))));
        File.WriteAllText(Path.Join(data, GatherMateRoutes.DATA_HERB_FILE),
            Db(GatherMateRoutes.DATA_HERB_DB, (1429, Node(60, 40, 401) + Node(62, 44, 401))));

        var wow = new WowProcess();
        for (int i = 0; i < 100 && wow.Path != game.Dir; i++) Thread.Sleep(20);
        Assert.Equal(game.Dir, wow.Path);
        routes = new GatherMateRoutes(NullLogger<GatherMateRoutes>.Instance, new DataConfig(root), wow, new WorldMapAreaDB(TestData.Shipped));
    }

    public void Dispose() => game.Dispose();

    private string RouteFile(string name) => Path.Join(root, "path", GatherMateRoutes.GM_FOLDER, name);

    [Fact]
    public void Build_writes_a_looping_route_from_the_games_gathermate_data()
    {
        Assert.EndsWith(Path.Join("TILT", "SavedVariables", "GatherMate2.lua"), routes.FindSavedVariables());

        var file = routes.Build(1429, ore: true, herbs: true, new Vector3(40, 60, 0));

        Assert.Equal(@"_gm\12_Elwynn_both_gm.json", file);
        var points = JArray.Parse(File.ReadAllText(RouteFile("12_Elwynn_both_gm.json")));
        // Eight stops (the duplicate merged), the first repeated at the end, starting at the player.
        Assert.Equal(9, points.Count);
        Assert.Equal((40f, 60f), (points[0].Value<float>("X"), points[0].Value<float>("Y")));
        Assert.Equal(points[0].ToString(), points[8].ToString());
        // Ore only, from the player's own veins and the data file.
        Assert.Equal(@"_gm\12_Elwynn_vein_gm.json", routes.Build(1429, ore: true, herbs: false, new Vector3(40, 60, 0)));
        Assert.Equal(7, JArray.Parse(File.ReadAllText(RouteFile("12_Elwynn_vein_gm.json"))).Count);
    }

    [Fact]
    public void Build_keeps_its_route_until_the_player_moves_300_yards()
    {
        Assert.NotNull(routes.Build(1429, true, false, new Vector3(40, 60, 0)));
        File.Delete(RouteFile("12_Elwynn_vein_gm.json"));

        // About 35 yards away: the cached route stands, nothing is written.
        Assert.NotNull(routes.Build(1429, true, false, new Vector3(41, 60, 0)));
        Assert.False(File.Exists(RouteFile("12_Elwynn_vein_gm.json")));

        // About 700 yards away: built again.
        Assert.NotNull(routes.Build(1429, true, false, new Vector3(60, 60, 0)));
        Assert.True(File.Exists(RouteFile("12_Elwynn_vein_gm.json")));

        // A zone without nodes gives no route.
        Assert.Null(routes.Build(1420, true, true, new Vector3(40, 60, 0)));
    }

    [Fact]
    public void ZonesFor_ranks_the_zones_of_a_continent_with_enough_nodes()
    {
        var copper = GatherMateRoutes.FindResource("copper")!;

        // Loch Modan 6, Elwynn 4 (each file counts on its own, the larger wins); Dun Morogh's 3
        // are below MIN_NODES; Durotar is on the other continent.
        var zones = routes.ZonesFor(copper, 0);

        Assert.Equal([(1432, "LochModan", 6, 10, 20), (1429, "Elwynn", 4, 1, 10)],
            zones.Select(z => (z.UiMapId, z.Zone, z.Nodes, z.MinLevel, z.MaxLevel)));
        Assert.Equal([1411], routes.ZonesFor(copper, 1).Select(z => z.UiMapId));
    }

    [Fact]
    public void RecommendZones_counts_nodes_that_still_give_skill()
    {
        // At 70 both copper (1) and tin (65) give skill-ups.
        Assert.Equal([1432, 1436, 1429, 1426], routes.RecommendZones(70, ore: true, 0).Select(z => z.UiMapId));
        // At 100 copper is 75 points behind; only tin counts, unless every reachable node is asked for.
        Assert.Equal([1436], routes.RecommendZones(100, true, 0).Select(z => z.UiMapId));
        Assert.Equal(4, routes.RecommendZones(100, true, 0, all: true).Length);
        Assert.Empty(routes.RecommendZones(0, true, 0));
    }
}
