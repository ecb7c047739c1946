using System.Numerics;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SharedLib;
using SharedLib.Extensions;

namespace Core;

/// <summary>
/// Builds grind routes from creature spawn data (<c>creature_spawns.json</c> in the data folder):
/// <see cref="TryBuildContext"/> finds the zone, the creatures that pass the filter, their spawns and
/// the walkable area around them (floors from the pathfinder); <see cref="Sample"/> draws a route of
/// world points over it. The area is a grid of cells <see cref="RouteGenSettings.WaypointSpacingYards"/> wide.
/// </summary>
public sealed partial class RouteGenerator(ILogger<RouteGenerator> logger, DataConfig dataConfig,
    WorldMapAreaDB maps, PlayerReader player, IPPather pather)
{
    public const string FILE = "creature_spawns.json";
    public const float MIN_CELL_YARDS = 5f;

    public sealed record Target(string Name, int UIMapId, int MapId);
    public sealed record Polygon(Vector3[] Spawns, int PrunedSpawns, int ClusterCount, int CellCount);
    public sealed record Connectivity(int PolyCount, int ComponentCount);

    /// <summary>
    /// What a route is drawn from. <see cref="Component"/> is the number (from 1) of the walkable
    /// part the route keeps to: the one holding most spawns.
    /// </summary>
    public sealed class Context
    {
        public required Target Target { get; init; }
        public int MatchedCreatures { get; init; }
        public required Polygon Polygon { get; init; }
        public required Connectivity Connectivity { get; init; }
        public int Component { get; init; }

        internal float Cell { get; init; }
        /// <summary>The cells of the chosen part: centre on the floor, and how many spawns it holds.</summary>
        internal (Vector3 Centre, int Spawns)[] Cells { get; init; } = [];
        /// <summary>The kept packs on the chosen part: centre and size.</summary>
        internal (Vector3 Centre, int Size)[] Packs { get; init; } = [];
    }

    private sealed record Area(int Id, string Name, int Parent, int? UIMapId);
    private sealed record Creature(int NpcId, string Name, int MinLevel, int MaxLevel, string Type, string Family,
        string Faction, int Rank, bool Skinnable, bool Hostile);
    private sealed record SpawnData(Area[] Areas, Creature[] Creatures, float[][] Spawns);

    private SpawnData? data;

    /// <summary>Null when the zone is unknown, there is no spawn data, the filter is bad or nothing walkable is left; the log says which.</summary>
    public Context? TryBuildContext(RouteGenSettings settings)
    {
        data ??= Load();
        if (data is null) { LogNoData(Path.Join(dataConfig.Root, FILE)); return null; }

        var target = FindTarget(settings, out var areaIds);
        if (target is null)
        {
            LogUnknownZone(settings.Subzone ?? settings.Zone ?? player.WorldMapArea.AreaName ?? "");
            return null;
        }

        MobFilter filter;
        try { filter = new MobFilter(settings.Mobs); }
        catch (FormatException e) { LogBadFilter(e.Message); return null; }

        var spawnsOf = data.Spawns.Where(s => areaIds.Contains((int)s[1])).GroupBy(s => (int)s[0])
            .ToDictionary(g => g.Key, g => g.Select(s => new Vector3(s[2], s[3], s[4])).ToArray());
        var matched = data.Creatures.Where(c => spawnsOf.ContainsKey(c.NpcId) && filter.Matches(new MobFilter.Mob(
            c.NpcId, c.Name, (c.MinLevel + c.MaxLevel) / 2, c.Rank, spawnsOf[c.NpcId].Length, c.Skinnable, c.Hostile,
            c.Type, c.Faction, c.Family), player.Level.Value)).ToArray();
        Vector3[] spawns = [.. matched.SelectMany(c => spawnsOf[c.NpcId])];
        if (spawns.Length == 0) { LogNoSpawns(target.Name, matched.Length); return null; }

        float cell = MathF.Max(MIN_CELL_YARDS, settings.WaypointSpacingYards);
        var packs = Packs(spawns, 2 * cell);
        var kept = packs.Where(p => settings.Focus switch
        {
            RouteFocus.Density => p.Length > 1 && p.Length >= settings.MinClusterShare * spawns.Length,
            RouteFocus.Balanced => p.Length > 1,
            _ => true,
        }).ToArray();
        Vector3[] keptSpawns = [.. kept.SelectMany(p => p)];
        if (keptSpawns.Length == 0) { LogNoSpawns(target.Name, matched.Length); return null; }

        // The area: every cell within the padding of a kept spawn, its floor the pathfinder's floor nearest the spawns' height.
        int reach = (int)MathF.Ceiling(settings.PaddingYards / cell);
        Dictionary<(int, int), (float Z, int Spawns)> area = [];
        foreach (var s in keptSpawns)
        {
            var (cx, cy) = CellOf(s, cell);
            for (int dx = -reach; dx <= reach; dx++)
                for (int dy = -reach; dy <= reach; dy++)
                    if (dx * dx + dy * dy <= reach * reach && !area.ContainsKey((cx + dx, cy + dy)))
                        area[(cx + dx, cy + dy)] = (s.Z, 0);
        }
        foreach (var s in keptSpawns)
        {
            var key = CellOf(s, cell);
            area[key] = (area[key].Z, area[key].Spawns + 1);
        }

        Dictionary<(int, int), (float Floor, int Spawns)> walkable = [];
        foreach (var ((x, y), (z, n)) in area)
        {
            float[] floors = pather.WalkableFloors(target.MapId, new Vector3((x + 0.5f) * cell, (y + 0.5f) * cell, z));
            if (floors.Length == 0) continue;
            float floor = floors.MinBy(f => MathF.Abs(f - z));
            if (MathF.Abs(floor - z) <= settings.MaxVerticalDelta) walkable[(x, y)] = (floor, n);
        }

        // Parts: neighbouring cells join when their floors differ by no more than the allowed step.
        var parts = Parts(walkable, settings.MaxVerticalDelta);
        if (parts.Count == 0 || parts.All(p => p.Sum(c => walkable[c].Spawns) == 0))
        {
            LogNoNavmesh(target.Name, target.MapId);
            return null;
        }
        int best = parts.IndexOf(parts.MaxBy(p => p.Sum(c => walkable[c].Spawns))!);
        var chosen = parts[best].ToHashSet();

        return new Context
        {
            Target = target,
            MatchedCreatures = matched.Length,
            Polygon = new Polygon(keptSpawns, spawns.Length - keptSpawns.Length, kept.Length, area.Count),
            Connectivity = new Connectivity(walkable.Count, parts.Count),
            Component = best + 1,
            Cell = cell,
            Cells = [.. chosen.Select(c => (new Vector3((c.Item1 + 0.5f) * cell, (c.Item2 + 0.5f) * cell, walkable[c].Floor), walkable[c].Spawns))],
            Packs = [.. kept.Where(p => chosen.Contains(CellOf(p[0], cell)))
                .Select(p => (Floor(walkable, Centre(p), cell), p.Length))],
        };
    }

    /// <summary>
    /// A closed route in world points over the context: Wander draws up to
    /// <see cref="RouteGenSettings.Stops"/> spawn cells by <paramref name="seed"/>, weighted by their
    /// spawns; Loop takes the largest packs and ignores the seed. The stops are put in the shortest
    /// order found, joined by the pathfinder and spaced about one cell apart.
    /// </summary>
    public Vector3[] Sample(Context context, RouteGenSettings settings, int seed)
    {
        int stops = Math.Max(2, settings.Stops);
        List<Vector3> picked = [];
        if (settings.Mode == RouteGenMode.Loop)
        {
            foreach (var pack in context.Packs.OrderByDescending(p => p.Size).ThenBy(p => p.Centre.X).ThenBy(p => p.Centre.Y))
                if (picked.Count < stops && picked.All(p => p.WorldDistanceXYTo(pack.Centre) >= settings.MinSpacingYards))
                    picked.Add(pack.Centre);
        }
        else
        {
            Random random = new(seed);
            var pool = context.Cells.Where(c => c.Spawns > 0).ToList();
            while (picked.Count < stops && pool.Count > 0)
            {
                double[] weights = [.. pool.Select(c => Math.Pow(c.Spawns, settings.DensityBias))];
                double roll = random.NextDouble() * weights.Sum();
                int i = 0;
                while (i < pool.Count - 1 && (roll -= weights[i]) > 0) i++;
                var cell = pool[i];
                pool.RemoveAt(i);
                if (picked.All(p => p.WorldDistanceXYTo(cell.Centre) >= settings.MinSpacingYards))
                    picked.Add(cell.Centre);
            }
        }
        if (picked.Count < 2) return [.. picked];

        float[,] cost = new float[picked.Count, picked.Count];
        for (int a = 0; a < picked.Count; a++)
            for (int b = 0; b < picked.Count; b++)
                cost[a, b] = picked[a].WorldDistanceXYTo(picked[b]);
        int[] order = TourSolver.Solve(cost);

        List<Vector3> route = [picked[order[0]]];
        for (int i = 1; i <= order.Length; i++)
            AddLeg(route, context, picked[order[i % order.Length]]);
        return [.. route];
    }

    /// <summary>Walks from the route's last point to <paramref name="to"/> on the pathfinder's map route, keeping a point about every cell.</summary>
    private void AddLeg(List<Vector3> route, Context context, Vector3 to)
    {
        int uiMap = context.Target.UIMapId;
        if (!maps.TryGet(uiMap, out var area)) return;
        Vector3[] leg = pather.FindMapRoute(uiMap, WorldMapAreaDB.ToMap_FlipXY(route[^1], area), WorldMapAreaDB.ToMap_FlipXY(to, area));
        // No way there: the stop is left out and the route goes on from where it is.
        if (leg.Length == 0) return;
        for (int i = 0; i < leg.Length; i++)
        {
            Vector3 world = maps.ToWorld_FlipXY(uiMap, leg[i]);
            if (i == leg.Length - 1 || route[^1].WorldDistanceXYTo(world) >= context.Cell)
                route.Add(i == leg.Length - 1 ? to : world);
        }
    }

    private Target? FindTarget(RouteGenSettings settings, out HashSet<int> areaIds)
    {
        areaIds = [];
        var areas = data!.Areas;
        Area? zone = null;
        if (!string.IsNullOrWhiteSpace(settings.Zone))
            zone = areas.FirstOrDefault(a => a.Parent == 0 && NameIs(a, settings.Zone));
        else if (settings.UIMapId is int id)
            zone = areas.FirstOrDefault(a => a.UIMapId == id);
        else if (string.IsNullOrWhiteSpace(settings.Subzone))
            zone = areas.FirstOrDefault(a => a.UIMapId == player.UIMapId.Value);

        // A subzone wins over its zone; with no zone given it is looked up among all zones.
        Area? sub = string.IsNullOrWhiteSpace(settings.Subzone) ? null
            : areas.FirstOrDefault(a => a.Parent != 0 && (zone is null || a.Parent == zone.Id) && NameIs(a, settings.Subzone));
        if (sub is not null) zone = areas.FirstOrDefault(a => a.Id == sub.Parent);
        else if (!string.IsNullOrWhiteSpace(settings.Subzone)) return null;
        if (zone?.UIMapId is not int uiMap || !maps.TryGet(uiMap, out var wma)) return null;

        if (sub is not null) areaIds.Add(sub.Id);
        else areaIds = [zone.Id, .. areas.Where(a => a.Parent == zone.Id).Select(a => a.Id)];
        return new Target((sub ?? zone).Name, uiMap, wma.MapID);

        bool NameIs(Area a, string name) => string.Equals(a.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)
            || (a.UIMapId is int m && maps.TryGet(m, out var w) && string.Equals(w.AreaName, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private SpawnData? Load()
    {
        string path = Path.Join(dataConfig.Root, FILE);
        return File.Exists(path) ? JsonConvert.DeserializeObject<SpawnData>(File.ReadAllText(path)) : null;
    }

    private static (int, int) CellOf(Vector3 p, float cell) => ((int)MathF.Floor(p.X / cell), (int)MathF.Floor(p.Y / cell));

    private static Vector3 Centre(Vector3[] points) => points.Aggregate(Vector3.Zero, (a, b) => a + b) / points.Length;

    /// <summary>The point put on the floor of its cell, or of the nearest walkable cell when its own is not.</summary>
    private static Vector3 Floor(Dictionary<(int, int), (float Floor, int Spawns)> walkable, Vector3 p, float cell)
    {
        var key = CellOf(p, cell);
        if (!walkable.TryGetValue(key, out _))
            key = walkable.Keys.MinBy(k => (k.Item1 - key.Item1) * (k.Item1 - key.Item1) + (k.Item2 - key.Item2) * (k.Item2 - key.Item2));
        return new Vector3(p.X, p.Y, walkable[key].Floor);
    }

    /// <summary>Spawns closer than <paramref name="link"/> to one another, by way of others, form one pack.</summary>
    private static List<Vector3[]> Packs(Vector3[] spawns, float link)
    {
        List<Vector3[]> packs = [];
        var left = spawns.ToList();
        while (left.Count > 0)
        {
            List<Vector3> pack = [left[^1]];
            left.RemoveAt(left.Count - 1);
            for (int i = 0; i < pack.Count; i++)
            {
                var near = left.Where(s => s.WorldDistanceXYTo(pack[i]) <= link).ToList();
                pack.AddRange(near);
                left.RemoveAll(near.Contains);
            }
            packs.Add([.. pack]);
        }
        return packs;
    }

    private static List<List<(int, int)>> Parts(Dictionary<(int, int), (float Floor, int Spawns)> walkable, float step)
    {
        List<List<(int, int)>> parts = [];
        HashSet<(int, int)> seen = [];
        // Cells in a fixed order, so the parts and their numbers are the same on every build.
        foreach (var start in walkable.Keys.OrderBy(k => k.Item1).ThenBy(k => k.Item2))
        {
            if (!seen.Add(start)) continue;
            List<(int, int)> part = [start];
            for (int i = 0; i < part.Count; i++)
            {
                var (x, y) = part[i];
                foreach (var n in ((int, int)[])[(x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1)])
                    if (walkable.TryGetValue(n, out var c) && MathF.Abs(c.Floor - walkable[part[i]].Floor) <= step && seen.Add(n))
                        part.Add(n);
            }
            parts.Add(part);
        }
        return parts;
    }

    [LoggerMessage(EventId = 1100, Level = LogLevel.Warning, Message = "Route generator: no spawn data at {path}")]
    private partial void LogNoData(string path);

    [LoggerMessage(EventId = 1101, Level = LogLevel.Warning, Message = "Route generator: unknown zone '{zone}'")]
    private partial void LogUnknownZone(string zone);

    [LoggerMessage(EventId = 1102, Level = LogLevel.Warning, Message = "Route generator: bad mob filter: {reason}")]
    private partial void LogBadFilter(string reason);

    [LoggerMessage(EventId = 1103, Level = LogLevel.Warning, Message = "Route generator: no spawns in {zone} ({creatures} creatures matched)")]
    private partial void LogNoSpawns(string zone, int creatures);

    [LoggerMessage(EventId = 1104, Level = LogLevel.Warning, Message = "Route generator: nothing walkable in {zone} on map {mapId}")]
    private partial void LogNoNavmesh(string zone, int mapId);
}
