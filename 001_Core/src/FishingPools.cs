/*
 * Loads fishing pool spawn points from an embedded JSON resource once per process and answers
 * zone-based questions about them. The first query assigns every spot to a world map area and
 * caches that mapping for the instance under a lock. ZonesFor, BuildRoute and ZoneSpot all index
 * that cached array in step with Spots. ZonesFor ranks zones on a continent by spot count.
 * BuildRoute turns one zone's spots into a closed loop and writes it as JSON under the data
 * folder. ZoneSpot picks a single spot near the player or near the zone's centre.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SharedLib;
using System.Numerics;

namespace Core
{
    public sealed partial class FishingPools(ILogger<FishingPools> logger, DataConfig dataConfig, WorldMapAreaDB worldMapAreaDB)
    {
        public const string RESOURCE_NAME = "fishing_pools.json";
        public const string FISH_FOLDER = "_fish";
        /// <summary>
        /// Fewest spots a zone needs before ZonesFor lists it or BuildRoute writes a route for it.
        /// </summary>
        public const int MIN_SPOTS = 3;
        public static readonly Kind[] Kinds =
        [
            new("blackmouth", "Черноротик (Oily Blackmouth)", 6358),
            new("firefin", "Огнепёрый луциан (Firefin Snapper)", 6359),
            new("sagefish", "Шалфейник (Sagefish)", 21071),
            new("greater_sagefish", "Большой шалфейник (Greater Sagefish)", 21153),
            new("deviate", "Загадочная рыба (Deviate Fish)", 6522),
            new("eel", "Каменночешуйчатый угорь (Stonescale Eel)", 13422)
        ];

        private readonly ILogger logger = logger;
        private readonly DataConfig dataConfig = dataConfig;
        private readonly WorldMapAreaDB worldMapAreaDB = worldMapAreaDB;
        /// <summary>
        /// Runs parallel to Spots: entry i is the UIMapId of spot i's zone, or 0 when no candidate
        /// area contains it; null until ZoneOf first runs.
        /// </summary>
        private int[]? zoneOf;
        private readonly Lock zoneLock = new();
        /// <summary>
        /// Static and lazy, so the resource is parsed once and shared by every instance; a missing
        /// resource gives an empty spot list.
        /// </summary>
        private static readonly Lazy<Spot[]> spots = new(Load);
        /// <summary>
        /// A null, empty or unknown key yields null; keys are matched exactly, including case.
        /// </summary>
        public static Kind? FindKind(string? key) => string.IsNullOrEmpty(key) ? null : Kinds.FirstOrDefault(k => k.Key == key);
        public static Spot[] Spots => spots.Value;

        private static Spot[] Load()
        {
            using var stream = typeof(FishingPools).Assembly.GetManifestResourceStream(RESOURCE_NAME);
            if (stream is null)
                return [];
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            // Each entry maps m to the map id, x, y and z to world coordinates, and k to the array
            // of kind keys.
            return JObject.Parse(reader.ReadToEnd())["spots"]!
                .Select(t => new Spot(t.Value<int>("m"), new Vector3(t.Value<float>("x"), t.Value<float>("y"), t.Value<float>("z")), [.. t["k"]!.Select(k => (string)k!)]))
                .ToArray();
        }

        private int[] ZoneOf()
        {
            using var gate = zoneLock.EnterScope();
            if (zoneOf is not null)
                return zoneOf;
            var zones = new List<WorldMapArea>();
            // Only areas listed in GatherMateRoutes.ZoneLevels are candidates, so spots outside
            // them keep zone 0 and drop out of every query.
            foreach (var id in GatherMateRoutes.ZoneLevels.Keys)
                if (worldMapAreaDB.TryGet(id, out var zone))
                    zones.Add(zone);
            var spots = Spots;
            var result = new int[spots.Length];
            for (var i = 0; i < spots.Length; i++)
            {
                var world = spots[i].World;
                var best = float.MaxValue;
                foreach (var zone in zones)
                {
                    // A zone qualifies only on the same map with X between LocBottom and LocTop
                    // and Y between LocRight and LocLeft. Among overlapping qualifiers, the zone
                    // whose centre is nearest wins. A spot 100 units from one centre and 300 from
                    // another goes to the first.
                    if (zone.MapID != spots[i].Map || world.X > zone.LocTop || world.X < zone.LocBottom || world.Y > zone.LocLeft || world.Y < zone.LocRight)
                        continue;
                    var dx = (world.X - (zone.LocTop + zone.LocBottom) / 2f);
                    var dy = (world.Y - (zone.LocLeft + zone.LocRight) / 2f);
                    var dist = dx * dx + dy * dy;
                    if (dist < best)
                    {
                        best = dist;
                        result[i] = zone.UIMapId;
                    }
                }
            }
            // Assigning inside the lock means concurrent first callers wait and then reuse the
            // same array.
            return zoneOf = result;
        }

        /// <summary>
        /// A null kind counts every spot. For example, counts of A:5, B:2 and C:3 return A then C,
        /// and B is dropped for being under MIN_SPOTS.
        /// </summary>
        public GatherMateRoutes.ZoneCount[] ZonesFor(string? kind, int continentMapId, int top = 12)
        {
            var zones = ZoneOf();
            var spots = Spots;
            var counts = new Dictionary<int, int>();
            for (var i = 0; i < spots.Length; i++)
                if (zones[i] != 0 && spots[i].Map == continentMapId && spots[i].Has(kind))
                    counts[zones[i]] = counts.GetValueOrDefault(zones[i]) + 1;
            return
            [
                .. counts.Where(kv => kv.Value >= MIN_SPOTS)
                    .Select(Zone)
                    .OrderByDescending(z => z.Nodes)
                    .Take(top)
            ];
        }

        private GatherMateRoutes.ZoneCount Zone(KeyValuePair<int, int> kv)
        {
            worldMapAreaDB.TryGet(kv.Key, out var area);
            // A zone without a ZoneLevels entry gets default level values.
            var (level, reqLevel) = GatherMateRoutes.ZoneLevels.GetValueOrDefault(kv.Key);
            return new(kv.Key, area.AreaName, kv.Value, level, reqLevel);
        }

        // Из точек спавна зоны собирается кольцевой маршрут (тот же алгоритм, что у жил и трав: ближайший сосед + 2-opt с возвратом к началу)
        // и пишется в _fish/<area>_<name>_pools[_<kind>].json. Возвращает имя файла; null, если точек мало для маршрута.
        public string? BuildRoute(int uiMapId, string? kind, Vector3 playerMap)
        {
            if (!worldMapAreaDB.TryGet(uiMapId, out var area))
                return null;
            var zones = ZoneOf();
            var spots = Spots;
            // Converts map percentages (0 to 100) into world-sized units so X and Y distances are
            // comparable. For a zone 3000 units wide, wX is 30, and map X 50 becomes 1500.
            var wX = MathF.Abs(area.LocRight - area.LocLeft) / 100f;
            var wY = MathF.Abs(area.LocBottom - area.LocTop) / 100f;
            // A zero-sized area cannot be scaled, so no route is built.
            if (wX <= 0 || wY <= 0)
                return null;
            var points = new List<Vector2>();
            for (var i = 0; i < spots.Length; i++)
                if (zones[i] == uiMapId && spots[i].Has(kind))
                {
                    var map = WorldMapAreaDB.ToMap_FlipXY(spots[i].World, area);
                    points.Add(new Vector2(map.X * wX, map.Y * wY));
                }
            if (points.Count < MIN_SPOTS)
            {
                LogTooFew(logger, area.AreaName, points.Count);
                return null;
            }
            var start = 0;
            // A map position of (0,0) is treated as unknown, and the route then starts at the
            // first collected point.
            if (playerMap.X > 0 || playerMap.Y > 0)
            {
                var p = new Vector2(playerMap.X * wX, playerMap.Y * wY);
                var best = float.MaxValue;
                for (var i = 0; i < points.Count; i++)
                {
                    var d = Vector2.DistanceSquared(points[i], p);
                    if (d < best)
                    {
                        best = d;
                        start = i;
                    }
                }
            }
            // order is a permutation of indices into points, and points itself is not reordered;
            // the tour is read from order after TwoOpt.
            var order = GatherMateRoutes.NearestNeighbour(points, start);
            GatherMateRoutes.TwoOpt(points, order);
            var folder = Path.Join(dataConfig.Path, FISH_FOLDER);
            Directory.CreateDirectory(folder);
            var file = $"{area.AreaID}_{area.AreaName}_pools{(kind is null ? "" : $"_{kind}")}.json";
            var json = new System.Text.StringBuilder("[");
            // Runs order.Length + 1 times; the last pass wraps through the modulo to order[0],
            // closing the loop. Coordinates are scaled back to map percentages with up to three
            // decimals, using invariant culture so the separator is always a dot.
            for (var i = 0; i <= order.Length; i++)
            {
                var p = points[order[i % order.Length]];
                if (i > 0) json.Append(',');
                json.Append("{\"X\":").Append((p.X / wX).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(",\"Y\":").Append((p.Y / wY).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append('}');
            }
            json.Append(']');
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(Path.Join(folder, file), json.ToString(), new System.Text.UTF8Encoding(false));
            LogBuilt(logger, area.AreaName, order.Length, file);
            // Returns the path relative to the data folder, always with a backslash separator.
            return $"{FISH_FOLDER}\\{file}";
        }

        // Лунка зоны, ближайшая к игроку; если игрок в другой зоне или его позиция неизвестна - ближайшая к центру спавнов зоны.
        public Spot? ZoneSpot(int uiMapId, Vector3 playerWorld, int playerUiMapId)
        {
            var zones = ZoneOf();
            var spots = Spots;
            var own = new List<Spot>();
            for (var i = 0; i < spots.Length; i++)
                if (zones[i] == uiMapId)
                    own.Add(spots[i]);
            if (own.Count == 0)
                return null;
            var anchor = playerWorld;
            // When the player is in another zone or at the origin, the anchor is the mean of the
            // zone's spots; only X and Y count for distance, so height is ignored.
            if (playerUiMapId != uiMapId || anchor == Vector3.Zero)
            {
                var sum = Vector3.Zero;
                foreach (var s in own) sum += s.World;
                anchor = sum / own.Count;
            }
            return own.MinBy(s => Vector2.DistanceSquared(new Vector2(s.World.X, s.World.Y), new Vector2(anchor.X, anchor.Y)));
        }

        [LoggerMessage(EventId = 406, Level = LogLevel.Warning, Message = "Рыбалка по лункам: в зоне {Zone} лунок {Count} - мало для маршрута")]
        private static partial void LogTooFew(ILogger logger, string zone, int count);
        [LoggerMessage(EventId = 407, Level = LogLevel.Information, Message = "Рыбалка по лункам: {Zone} - круг по {Count} лункам, {File}")]
        private static partial void LogBuilt(ILogger logger, string zone, int count, string file);

        /// <summary>
        /// Has with a null kind matches every spot. FishItems yields item ids in the order of the
        /// static Kinds list and skips keys not listed there.
        /// </summary>
        public readonly record struct Spot(int Map, Vector3 World, string[] Kinds)
        {
            public bool Has(string? kind) => kind is null || Array.IndexOf(Kinds, kind) >= 0;

            public IEnumerable<int> FishItems()
            {
                var mine = Kinds;
                return FishingPools.Kinds.Where(k => Array.IndexOf(mine, k.Key) >= 0).Select(k => k.ItemId);
            }
        }
        public sealed record Kind(string Key, string Name, int ItemId);
    }
}
