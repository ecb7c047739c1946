/*
 * Turns gathering-node databases stored as Lua tables into a closed walking route for one zone,
 * and writes that route as a JSON list of points. FindSavedVariables finds the newest player
 * SavedVariables file under the game root, and FindDataFolder finds the addon data folder.
 * ReadZone scans one named database block of either text for one map id and yields 0..100
 * coordinates, optionally filtered by node id. Build scales these to yards, merges near
 * duplicates, keeps the points near the player, orders them by nearest neighbour and then 2-opt,
 * and writes the file. ZonesFor and RecommendZones reuse ReadZone to rank a continent's zones by
 * node count.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Game;
using Microsoft.Extensions.Logging;
using SharedLib;

namespace Core;


/// <summary>
///     Оптимальный маршрут добычи (GatherMate2 db -> круг -> waypoints.json).
///     Источники - SavedVariables аддона GatherMate2 этого WoW (WTF), собственный сбор игрока,
///     и файлы данных GatherMate2_Data.
///     Круг - ближайший сосед + 2-opt.
/// </summary>
public sealed partial class GatherMateRoutes
{
    /// <summary>
    /// Subfolder of dataConfig.Path that holds route files; the same text also ends every file name
    /// and prefixes the returned relative path.
    /// </summary>
    public const string GM_FOLDER = "_gm";

    // --- одна запись ресурса ---
    public sealed record Resource(string Key, string Name, bool Ore, int Skill, int[] Ids);


    /// <summary>Зоны мира (UiMapID) - минимальный/максимальный уровень зоны.</summary>
    public static readonly Dictionary<int, (int Min, int Max)> ZoneLevels = new()
    {
        [1411] = (1, 10), [1412] = (1, 10), [1438] = (1, 10),
        [1413] = (10, 25), [1439] = (10, 20),
        [1442] = (15, 27), [1440] = (18, 30), [1441] = (25, 35),
        [1443] = (30, 40),
        [1445] = (35, 45), [1444] = (40, 50), [1446] = (40, 50), [1447] = (45, 55),
        [1448] = (48, 55), [1449] = (48, 55), [1451] = (55, 60), [1452] = (55, 60), [1450] = (55, 60),
        [1420] = (1, 10), [1426] = (1, 10), [1429] = (1, 10),
        [1421] = (10, 20), [1432] = (10, 20), [1436] = (10, 20),
        [1433] = (15, 25), [1431] = (18, 30), [1424] = (20, 30), [1437] = (20, 30),
        [1416] = (30, 40), [1417] = (30, 40), [1434] = (30, 45),
        [1418] = (35, 45), [1435] = (35, 45),
        [1425] = (40, 50),
        [1427] = (43, 50), [1419] = (45, 55), [1428] = (50, 58), [1422] = (51, 58), [1423] = (53, 60), [1430] = (55, 60),
    };

    /// <summary>
    /// MinLevel and MaxLevel come from ZoneLevels and are 0 and 0 when the zone has no entry there.
    /// </summary>
    public readonly record struct ZoneCount(int UiMapId, string Zone, int Nodes, int MinLevel, int MaxLevel);

    /// <summary>
    /// Nodes is the larger of the counts found in the data file and in the SavedVariables file for
    /// that zone.
    /// </summary>
    public readonly record struct ZoneTip(int UiMapId, string Zone, int Nodes);

    // --- ресурсы ---
    public static readonly Resource[] Resources =
    [
        new("copper", "Медная руда", true, 1, [201]),
        new("tin", "Оловянная руда", true, 65, [202]),
        new("incendicite", "Зажигательная руда", true, 65, [219]),
        new("bloodstone", "Малый кровавый камень", true, 75, [218]),
        new("silver", "Серебряная руда", true, 75, [204, 209]),
        new("iron", "Железная руда", true, 125, [203]),
        new("indurium", "Индуриевая руда", true, 150, [220]),
        new("gold", "Золотая руда", true, 155, [205, 210]),
        new("mithril", "Мифриловая руда", true, 175, [206, 207]),
        new("truesilver", "Истинное серебро", true, 230, [208, 211]),
        new("darkiron", "Чёрное железо", true, 230, [217]),
        new("thorium", "Ториевая руда", true, 245, [213, 214]),
        new("richthorium", "Богатая ториевая жила", true, 275, [212, 215]),
        new("peacebloom", "Мироцвет и сребролист", false, 1, [401, 402]),
        new("earthroot", "Земляной корень", false, 15, [403]),
        new("mageroyal", "Магороза", false, 50, [404]),
        new("briarthorn", "Остротерн", false, 70, [405]),
        new("stranglekelp", "Удавник", false, 85, [407]),
        new("bruiseweed", "Синячник", false, 100, [408]),
        new("steelbloom", "Дикий сталецвет", false, 115, [409]),
        new("gravemoss", "Могильный мох", false, 120, [410]),
        new("kingsblood", "Королевская кровь", false, 125, [411]),
        new("liferoot", "Жизнекорень", false, 150, [412]),
        new("fadeleaf", "Бледнолист", false, 160, [413]),
        new("goldthorn", "Златошип", false, 170, [414]),
        new("khadgar", "Кадгаров ус", false, 185, [415]),
        new("firebloom", "Огнецвет", false, 205, [417]),
        new("purplelotus", "Пурпурный лотос", false, 210, [418]),
        new("sungrass", "Солнечник", false, 230, [421]),
        new("gromsblood", "Кровь Грома", false, 250, [424]),
        new("goldensansam", "Золотой сансам", false, 260, [425]),
        new("dreamfoil", "Снолист", false, 270, [426]),
        new("silversage", "Горный серебролист", false, 280, [427]),
        new("plaguebloom", "Чумоцвет", false, 285, [428]),
        new("icecap", "Ледяной зев", false, 290, [429]),
        new("blacklotus", "Чёрный лотос", false, 300, [431]),
    ];

    /// <summary>
    /// A null or empty key returns null without scanning, and an unknown key also gives null.
    /// </summary>
    public static Resource? FindResource(string? key) =>
        string.IsNullOrEmpty(key) ? null : Resources.FirstOrDefault(r => r.Key == key);

    /// <summary>
    /// Matches only when the array equals a resource's Ids element by element and in the same
    /// order, so [204, 209] gives silver but [209, 204] or [204] alone gives null.
    /// </summary>
    private static Resource? FindResource(int[] ids) =>
        Resources.FirstOrDefault(r => r.Ids.SequenceEqual(ids));

    /// <summary>
    ///     Сколько точек сбора на каждую зону континента: только выбранный ресурс,
    ///     с кэшем по континенту+ресурсу.
    /// </summary>
    private (string? Res, int Continent, ZoneCount[] Cached) zoneCountCache;

    /// <summary>
    /// The result is cached for the last resource key and continent pair only; a call with a new
    /// pair replaces it.
    /// </summary>
    public ZoneCount[] ZonesFor(Resource res, int continentMapId, int top = 12)
    {
        if (zoneCountCache.Cached != null && zoneCountCache.Res == res.Key
                                          && zoneCountCache.Continent == continentMapId)
            return zoneCountCache.Cached;

        // Zone map id mapped to its node count, filled by CountZones from both sources.
        var counts = new Dictionary<int, int>();

        // A read or parse failure is logged, and whatever counts were gathered before it are still
        // ranked and cached.
        try
        {
            var data = FindDataFolder();

            if (data != null)
            {
                // Both the file and the database name inside it depend on res.Ore.
                var file = Path.Join(data, res.Ore ? DATA_MINE_FILE : DATA_HERB_FILE);

                if (File.Exists(file))
                    CountZones(File.ReadAllText(file), res.Ore ? DATA_MINE_DB : DATA_HERB_DB);
            }

            var saved = FindSavedVariables();

            if (saved != null)
                CountZones(File.ReadAllText(saved), res.Ore ? MINE_DB : HERB_DB);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "База точек сбора zone counts failed");
        }

        // Keeps zones known to worldMapAreaDB that have at least MIN_NODES nodes, sorts them
        // largest first, and keeps at most top of them.
        ZoneCount[] result = counts
            .Where(kv => worldMapAreaDB.TryGet(kv.Key, out _) && kv.Value >= MIN_NODES)
            .Select(kv =>
            {
                worldMapAreaDB.TryGet(kv.Key, out var wma);
                var lv = ZoneLevels.GetValueOrDefault(kv.Key);
                return new ZoneCount(kv.Key, wma.AreaName, kv.Value, lv.Min, lv.Max);
            })
            .OrderByDescending(z => z.Nodes)
            .Take(top)
            .ToArray();

        zoneCountCache = (res.Key, continentMapId, result);

        return result;

        // MapLine runs over the whole file, not one database block, so a map id can be seen more
        // than once, and Math.Max makes repeats harmless. Across the two sources the larger count
        // wins rather than the sum: 30 in the data file and 12 saved gives 30.
        void CountZones(string text, string db)
        {
            foreach (Match mp in MapLine().Matches(text))
            {
                var map = int.Parse(mp.Groups["map"].Value, CultureInfo.InvariantCulture);

                // Only zones whose GetMapId equals continentMapId are counted.
                if (worldMapAreaDB.GetMapId(map) != continentMapId)
                    continue;

                var list = new List<Vector2>();
                // The filter keeps only node ids listed in res.Ids.
                ReadZone(text, db, map, list, id => Array.IndexOf(res.Ids, id) >= 0);

                if (list.Count > 0)
                    counts[map] = Math.Max(counts.GetValueOrDefault(map), list.Count);
            }
        }
    }


    // --- сканирование базы аддона ---
    [GeneratedRegex(@"^\s*\[(?<coord>\d+)\]\s*=\s*(?<id>\d+)", RegexOptions.Multiline)]
    private static partial Regex NodeLine();

    /// <summary>
    ///     Зоны, что подходят ПОД НАВЫК (по nodeId клиента 3.3.5): узлы в кольце +SKILLUP_RANGE
    ///     от требуемого навыка, либо все доступные узлы при <paramref name="all"/>.
    /// </summary>
    public ZoneTip[] RecommendZones(int skill, bool ore, int continentMapId, int top = 5, bool all = false)
    {
        // A non-positive skill returns an empty array before the cache is read or written.
        if (skill <= 0)
            return [];

        // The cache holds one result, keyed by skill, ore, continent and all.
        if (zoneTipCache.Cached != null && zoneTipCache.Skill == skill && zoneTipCache.Ore == ore
            && zoneTipCache.Continent == continentMapId && zoneTipCache.All == all)
            return zoneTipCache.Cached;

        var counts = new Dictionary<int, int>();

        try
        {
            var data = FindDataFolder();

            if (data != null)
            {
                var file = Path.Join(data, ore ? DATA_MINE_FILE : DATA_HERB_FILE);

                if (File.Exists(file))
                    CountSkill(File.ReadAllText(file), ore ? DATA_MINE_DB : DATA_HERB_DB);
            }

            var saved = FindSavedVariables();

            if (saved != null)
                CountSkill(File.ReadAllText(saved), ore ? MINE_DB : HERB_DB);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "База точек сбора zone tips failed");
        }

        // Unlike ZonesFor there is no MIN_NODES floor here, so any known zone with one matching
        // node can be listed.
        ZoneTip[] result = counts
            .Where(kv => worldMapAreaDB.TryGet(kv.Key, out _))
            .Select(kv =>
            {
                worldMapAreaDB.TryGet(kv.Key, out var wma);
                return new ZoneTip(kv.Key, wma.AreaName, kv.Value);
            })
            .OrderByDescending(z => z.Nodes)
            .Take(top)
            .ToArray();

        zoneTipCache = (skill, ore, continentMapId, all, result);

        return result;

        void CountSkill(string text, string db)
        {
            foreach (Match mp in MapLine().Matches(text))
            {
                var map = int.Parse(mp.Groups["map"].Value, CultureInfo.InvariantCulture);

                if (worldMapAreaDB.GetMapId(map) != continentMapId)
                    continue;

                var list = new List<Vector2>();

                // Example with skill 150 and SKILLUP_RANGE 75: a node needing 125 passes because
                // 150 < 200. A node needing 65 fails because 150 < 140 is false, unless all is
                // set. A node needing 175 always fails because it is above skill.
                ReadZone(text, db, map, list, id =>
                {
                    // Ids that RequiredSkill does not list give 0 and are rejected.
                    var req = RequiredSkill(id);

                    // Кольцо +SKILLUP_RANGE (не «любой доступный узел»): иначе зоны с узлами
                    // намного ниже навыка попадали бы в топ; all - все доступные узлы.
                    return req > 0 && req <= skill && (all || skill < req + SKILLUP_RANGE);
                });

                if (list.Count > 0)
                    counts[map] = Math.Max(counts.GetValueOrDefault(map), list.Count);
            }
        }
    }

    /// <summary>Навык сбора точки по nodeId клиента 3.3.5.</summary>
    public static int RequiredSkill(int nodeId) => nodeId switch
    {
        201 => 1,
        202 => 65,
        203 => 125,
        204 or 209 => 75,
        205 or 210 => 155,
        206 or 207 => 175,
        208 or 211 => 230,
        212 => 275,
        213 or 214 => 245,
        215 => 275,
        217 => 230,
        218 => 75,
        219 => 65,
        220 => 150,
        401 or 402 => 1,
        403 => 15,
        404 => 50,
        405 => 70,
        407 => 85,
        408 => 100,
        409 => 115,
        410 => 120,
        411 => 125,
        412 => 150,
        413 => 160,
        414 => 170,
        415 => 185,
        416 => 195,
        417 => 205,
        418 => 210,
        420 => 220,
        421 => 230,
        422 => 235,
        423 => 245,
        424 => 250,
        425 => 260,
        426 => 270,
        427 => 280,
        428 => 285,
        429 => 290,
        431 => 300,
        _ => 0
    };


    /// <summary>
    /// Record equality compares every field, so a change in zone, kinds, skills, radius,
    /// SavedVariables write time, data folder path or selection forces a rebuild. The player
    /// position is checked separately, by distance.
    /// </summary>
    private readonly record struct BuildKey(
        int UiMapId,
        bool Ore,
        bool Herbs,
        int MiningSkill,
        int HerbSkill,
        float Radius,
        DateTime SavedVariablesTime,
        string? DataFolder,
        string? Only); // только выбранные узлы

    /// <summary>
    /// Player is the position the cached Result was built for; the next call's position is compared
    /// against it.
    /// </summary>
    private readonly record struct BuildCache(BuildKey Key, Vector3 Player, string Result);

    /// <summary>
    ///     Маршрут по зоне: точки зоны из базы аддона, круговой обход «ближайший сосед + 2-opt».
    ///     Результат кэшируется, пока ключ тот же и игрок не отъехал дальше REBUILD_MOVE_YARDS.
    /// </summary>
    public string? Build(int uiMapId, bool ore, bool herbs, Vector3 playerMap,
        int miningSkill = 0, int herbSkill = 0, float radiusYards = DEFAULT_RADIUS_YARDS, int[]? only = null)
    {
        // По умолчанию БЕЗ фильтра; miningSkill/herbSkill > 0 - фильтр по RequiredSkill,
        // only - только выбранные nodeId.
        Func<int, bool>? mineOk = miningSkill > 0 || only != null
            ? id => (miningSkill <= 0 || RequiredSkill(id) <= miningSkill) && (only == null || Array.IndexOf(only, id) >= 0)
            : null;
        // Both filters are null when there is no skill limit and no selection, so ReadZone keeps
        // every node. Otherwise a node must meet the skill limit if one is set and appear in only
        // if that is given.
        Func<int, bool>? herbOk = herbSkill > 0 || only != null
            ? id => (herbSkill <= 0 || RequiredSkill(id) <= herbSkill) && (only == null || Array.IndexOf(only, id) >= 0)
            : null;

        // An unknown zone returns null before any file is touched.
        if (!worldMapAreaDB.TryGet(uiMapId, out var wma))
            return null;

        var file = FindSavedVariables();
        var data = FindDataFolder();

        // Saved variables changes only while WoW autosaves it, and data-folder files are replaced by addon updates;
        // both are file timestamps, so comparison is cheap (one stat-call each) and still exact.
        var key = new BuildKey(
            uiMapId,
            ore,
            herbs,
            miningSkill,
            herbSkill,
            radiusYards,
            file == null ? default : File.GetLastWriteTimeUtc(file),
            data,
            only == null ? string.Empty : string.Join(",", only));

        // The lock makes the cache check, the rebuild and the file write run one call at a time;
        // lastBuild keeps only the latest route.
        lock (buildLock)
        {
            // Example: a zone 3000 yards wide gives 30 yards per map unit, so moving 10 units in X
            // is 300 yards and forces a rebuild, while moving 9 units reuses the route.
            if (lastBuild is { } previous && previous.Key == key
                                          && DistanceYards(wma, previous.Player, playerMap) < REBUILD_MOVE_YARDS)
            {
                // Рядом с прежней позицией круг не пересчитывается: новый старт уводил бы игрока
                // в обратную сторону; отъехав дальше - пересчёт.
                return previous.Result;
            }

            var result = BuildUncached(wma, uiMapId, ore, herbs, playerMap, mineOk, herbOk, file, data, radiusYards, only);
            // Null results are cached too, so a zone without points is not rescanned until the key
            // changes or the player moves far enough.
            lastBuild = new BuildCache(key, playerMap, result);

            return result;
        }
    }

    /// <summary>
    /// Each axis is scaled by its own zone size because 0..100 map units stand for different yard
    /// lengths in X and Y; Z is ignored.
    /// </summary>
    private static float DistanceYards(WorldMapArea wma, Vector3 a, Vector3 b)
    {
        // Координаты 0..100 на всю зону => ярды по ширине/высоте зоны.
        var mx = Math.Abs(wma.LocRight - wma.LocLeft) / 100f;
        var my = Math.Abs(wma.LocBottom - wma.LocTop) / 100f;

        return Vector2.Distance(new Vector2(a.X * mx, a.Y * my), new Vector2(b.X * mx, b.Y * my));
    }

    /// <summary>
    /// Collects points from both sources, converts them to yards, trims them, orders a closed tour
    /// that starts near the player and writes it. Returns null when there is no usable data.
    /// </summary>
    private string? BuildUncached(WorldMapArea wma, int uiMapId, bool ore, bool herbs, Vector3 playerMap,
        Func<int, bool>? mineOk, Func<int, bool>? herbOk, string? file, string? dataFolder,
        float radiusYards, int[]? only = null)
    {
        // Points stay in 0..100 map units until they are scaled below.
        var points = new List<Vector2>();

        // Собственный сбор игрока (SavedVariables) и файлы данных (GatherMateData2) СКЛАДЫВАЮТСЯ;
        // дубликаты убирает Merge.
        if (file != null)
        {
            var text = File.ReadAllText(file);

            // SavedVariables points are added before data-file points, and Merge keeps the first
            // of two close points, so the player's own entries survive merging.
            if (ore)
                ReadZone(text, MINE_DB, uiMapId, points, mineOk);

            if (herbs)
                ReadZone(text, HERB_DB, uiMapId, points, herbOk);
        }

        if (dataFolder != null)
        {
            var mine_path = Path.Join(dataFolder, DATA_MINE_FILE);
            var herb_path = Path.Join(dataFolder, DATA_HERB_FILE);

            if (ore && File.Exists(mine_path))
                ReadZone(File.ReadAllText(mine_path), DATA_MINE_DB, uiMapId, points, mineOk);

            if (herbs && File.Exists(herb_path))
                ReadZone(File.ReadAllText(herb_path), DATA_HERB_DB, uiMapId, points, herbOk);
        }

        if (points.Count == 0)
        {
            LogNoFile(logger);
            return null;
        }

        // x/y (0..100) -> ярды зоны.
        var my = Math.Abs(wma.LocBottom - wma.LocTop) / 100f;
        var mx = Math.Abs(wma.LocRight - wma.LocLeft) / 100f;

        // A zone with zero width or height cannot be scaled to yards and yields no route.
        if (my <= 0 || mx <= 0)
            return null;

        var nodes = new List<Vector2>(points.Count);

        foreach (var p in points)
            nodes.Add(new Vector2(p.X * mx, p.Y * my));

        // Count before merging, reported as the total in the log.
        var total = nodes.Count;

        // Merging runs in yards, so the same MERGE_YARDS threshold applies in every zone whatever
        // its size.
        nodes = Merge(nodes, MERGE_YARDS);

        var player = new Vector2(playerMap.X * mx, playerMap.Y * my);
        // A position of (0,0) counts as no position: no radius filter is applied and the tour
        // starts at node 0.
        var hasPlayer = playerMap.X > 0 || playerMap.Y > 0;

        // Только точки в радиусе от игрока (если их хватает): иначе круг по всей зоне даёт длинные крюки.
        if (hasPlayer)
        {
            var near = nodes.Where(p => Vector2.Distance(p, player) <= radiusYards).ToList();

            // If fewer than MIN_NODES points lie inside the radius, the whole merged zone is kept;
            // 3 near points out of 40 routes all 40.
            if (near.Count >= MIN_NODES)
                nodes = near;
        }

        if (nodes.Count < MIN_NODES)
        {
            LogTooFew(logger, wma.AreaName, nodes.Count);
            return null;
        }

        // Старт - точка базы, ближайшая к игроку.
        var seed = 0;

        // Squared distance is enough to pick the nearest node; ties keep the lower index.
        if (hasPlayer)
        {
            var best = float.MaxValue;

            for (var i = 0; i < nodes.Count; i++)
            {
                var d = Vector2.DistanceSquared(nodes[i], player);

                if (d < best)
                {
                    best = d;
                    seed = i;
                }
            }
        }

        // NearestNeighbour puts seed at tour[0] and TwoOpt never moves index 0, so the route still
        // begins at the node closest to the player.
        var tour = NearestNeighbour(nodes, seed);

        TwoOpt(nodes, tour);

        var length = 0f;

        // The modulo adds the closing edge from the last stop back to the first.
        for (var i = 0; i < tour.Length; i++)
            length += Vector2.Distance(nodes[tour[i]], nodes[tour[(i + 1) % tour.Length]]);

        // With neither ore nor herbs no points are read and the method has already returned null,
        // so "herb" labels herb-only routes.
        var kind = ore
            ? herbs
                ? "both"
                : "vein"
            : "herb";

        var folder = Path.Join(dataConfig.Path, GM_FOLDER);
        Directory.CreateDirectory(folder);

        // Тег выбора в имени файла: разные выборы узлов не делят один файл.
        var only_tag = only == null ? string.Empty : $"_{FindResource(only)?.Key ?? "sel"}";

        // Example: only [204, 209] with ore alone gives a name ending "_vein_silver_gm.json"; a
        // list that matches no resource exactly gets "_sel".
        var fileName = $"{wma.AreaID}_{wma.AreaName}_{kind}{only_tag}{GM_FOLDER}.json";
        var sb = new StringBuilder("[");

        // The loop runs tour.Length + 1 times, so the first stop is written again at the end and
        // closes the circle in the file.
        for (var i = 0; i <= tour.Length; i++)
        {
            var p = nodes[tour[i % tour.Length]];

            if (i > 0)
                sb.Append(',');

            // Yards are divided back to 0..100 map units and printed in invariant culture with at
            // most two decimals.
            sb.Append("{\"X\":").Append((p.X / mx).ToString("0.##", CultureInfo.InvariantCulture))
                .Append(",\"Y\":").Append((p.Y / my).ToString("0.##", CultureInfo.InvariantCulture))
                .Append('}');
        }

        sb.Append(']');
        // UTF8Encoding(false) writes no byte-order mark, and a file with the same name is
        // overwritten.
        File.WriteAllText(Path.Join(folder, fileName), sb.ToString(), new UTF8Encoding(false));

        LogBuilt(logger, wma.AreaName, kind, total, tour.Length, (int)length, fileName);

        // The path is relative to dataConfig.Path and joined with a backslash.
        return $"{GM_FOLDER}\\{fileName}";
    }

    /// <summary>Сохранения GatherMate (SavedVariables) этого WoW - самый свежий файл по всем аккаунтам.</summary>
    public string? FindSavedVariables()
    {
        // Without a game root there is nothing to search, so null is returned.
        var game = AddonInstaller.GameRoot(process);

        if (game == null)
            return null;

        var account_root = Path.Join(game, "WTF", "Account");

        if (!Directory.Exists(account_root))
            return null;

        // Each account folder is checked for the file and the most recently written one wins; if
        // no account has it, the result is null.
        return Directory.EnumerateDirectories(account_root)
            .Select(a => Path.Join(a, "SavedVariables", SAVED_VARIABLES_FILE))
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    ///     Папка данных аддона GatherMate2_Data: первая из подпапок вариантов клиента, где есть файл данных.
    /// </summary>
    public string? FindDataFolder()
    {
        var game = AddonInstaller.GameRoot(process);

        if (game == null)
            return null;

        // Null when the addon folder is missing.
        var data = Path.Join(game, "Interface", "AddOns", "GatherMate2_Data");

        if (!Directory.Exists(data))
            return null;

        // Порядок по имени папки игры: «forever» даёт Forever первым, иначе Era.
        string[] tags = Path.GetFileName(game).ToLowerInvariant().Contains(@"forever")
            ? [@"Forever", @"Era", @"Classic"]
            : [@"Era", @"Classic", @"Forever"];

        // The first candidate that contains MiningData.lua is chosen; the herb file is not checked
        // here, and callers test it with File.Exists.
        return tags.Select(t => Path.Join(data, t)).FirstOrDefault(d => File.Exists(Path.Join(d, DATA_MINE_FILE)));
    }

    /// <summary>Зона карты <c>[uiMapId] = { ... }</c> - точки как "[coord] = nodeId", ore и herbs - ОТДЕЛЬНЫЕ базы файла.</summary>
    [GeneratedRegex(@"^\s*\[(?<map>\d+)\]\s*=\s*\{", RegexOptions.Multiline)]
    private static partial Regex MapLine();

    /// <summary>
    /// File name looked for in each account's SavedVariables folder.
    /// </summary>
    public const string SAVED_VARIABLES_FILE = @"GatherMate2.lua";
    /// <summary>
    /// MINE_DB and HERB_DB name the tables in SavedVariables; the DATA_ pair below names the tables
    /// in the data files.
    /// </summary>
    public const string MINE_DB = @"GatherMate2MineDB";
    public const string HERB_DB = @"GatherMate2HerbDB";

    public const string DATA_MINE_DB = @"GatherMateData2MineDB";
    public const string DATA_HERB_DB = @"GatherMateData2HerbDB";

    /// <summary>
    /// Appends to output instead of replacing it, so callers can gather several databases into one
    /// list. Only the first block for uiMapId inside db is read.
    /// </summary>
    public static void ReadZone(string text, string db, int uiMapId, List<Vector2> output, Func<int, bool>? accept = null)
    {
        // Needs the exact text "<db> = {" with one space on each side of the equals sign; with any
        // other spacing the database is treated as absent.
        var at = text.IndexOf(db + " = {", StringComparison.Ordinal);

        if (at < 0)
            return;

        // end is the database's matching closing brace, so map blocks of the other database in the
        // same file are not matched.
        var end = FindBlockEnd(text, text.IndexOf('{', at));

        foreach (Match map in MapLine().Matches(text[at..end]))
        {
            if (int.Parse(map.Groups["map"].Value, CultureInfo.InvariantCulture) != uiMapId)
                continue;

            // MapLine ends at the opening brace, so the match's last character, moved back to
            // whole-text offsets by adding at, is that brace.
            var zone_open = at + map.Index + map.Length - 1;
            var zone_end = FindBlockEnd(text, zone_open);

            foreach (Match node in NodeLine().Matches(text[zone_open..zone_end]))
            {
                // Координата может не влезать в int - разбирается как long.
                if (!long.TryParse(node.Groups["coord"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var coord))
                    continue;

                // If the id does not parse as an int, the filter is not consulted and the node is
                // kept.
                if (accept != null && int.TryParse(node.Groups["id"].Value, CultureInfo.InvariantCulture, out var node_id) && !accept(node_id))
                    continue;

                // Example: coord 4523678900 gives x = 4523 / 100 = 45.23 and y = 678900 / 100 /
                // 100 = 67.89. Integer division drops the last two digits of the low six.
                var x = coord / 1_000_000 / 100f;
                var y = coord % 1_000_000 / 100 / 100f;

                // Точки на краю или вне зоны (x/y вне 0..100) отбрасываются.
                if (x <= 0 || y <= 0 || x >= 100 || y >= 100)
                    continue;

                output.Add(new Vector2(x, y));
            }

            // Stops after the first block with this map id.
            break;
        }
    }

    /// <summary>
    /// Counts braces from the opening one and returns the index of the brace that brings depth back
    /// to zero. Braces inside Lua strings are counted too, and unbalanced text gives text.Length.
    /// </summary>
    private static int FindBlockEnd(string text, int open)
    {
        var depth = 0;

        for (var i = open; i < text.Length; i++)
        {
            if (text[i] == '{')
                depth++;
            else if (text[i] == '}' && --depth == 0)
                return i;
        }

        return text.Length;
    }

    /// <summary>
    /// Greedy and order dependent: a point is dropped when it lies within radius of any point
    /// already kept, compared by squared distance. The work grows with points times kept points.
    /// </summary>
    private static List<Vector2> Merge(List<Vector2> points, float radius)
    {
        var result = new List<Vector2>();
        var r2 = radius * radius;

        foreach (var p in points)
        {
            var dup = false;

            foreach (var kept in result)
            {
                if (Vector2.DistanceSquared(p, kept) <= r2)
                {
                    dup = true;
                    break;
                }
            }

            if (!dup)
                result.Add(p);
        }

        return result;
    }

    /// <summary>Ближайший сосед: старт - заданная точка; остальное - жадно к ближайшей непройденной.</summary>
    internal static int[] NearestNeighbour(List<Vector2> p, int start)
    {
        // Needs at least one point and a start index in range. Each step scans every point, so the
        // work is quadratic, and ties go to the lower index.
        var n = p.Count;
        var tour = new int[n];
        var used = new bool[n];

        tour[0] = start;
        used[start] = true;

        for (var k = 1; k < n; k++)
        {
            var cur = p[tour[k - 1]];
            var best = -1;
            var bestD = float.MaxValue;

            for (var i = 0; i < n; i++)
            {
                if (used[i])
                    continue;

                var d = Vector2.DistanceSquared(cur, p[i]);

                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }

            tour[k] = best;
            used[best] = true;
        }

        return tour;
    }

    /// <summary>2-opt: разворот сегмента при выигрыше - выпрямляет круг ближайшего соседа.</summary>
    internal static void TwoOpt(List<Vector2> p, int[] tour)
    {
        // Reversing tour[i+1..j] swaps edges a-b and c-d for a-c and b-d; index 0 is never inside
        // a reversed range.
        var n = tour.Length;
        var improved = true;

        // At most 50 full passes, stopping early after a pass with no change.
        for (var round = 0; improved && round < 50; round++)
        {
            improved = false;

            for (var i = 0; i < n - 1; i++)
            {
                var a = p[tour[i]];
                var b = p[tour[i + 1]];

                for (var j = i + 2; j < n; j++)
                {
                    var c = p[tour[j]];
                    var d = p[tour[(j + 1) % n]];

                    if (j + 1 == n && i == 0)
                        continue; // те же два ребра

                    // A gain must exceed 0.01 yards, so float rounding alone cannot trigger a
                    // reversal.
                    if (Vector2.Distance(a, c) + Vector2.Distance(b, d) - Vector2.Distance(a, b) - Vector2.Distance(c, d) < -0.01f)
                    {
                        Array.Reverse(tour, i + 1, j - i);
                        // After a reversal a different node sits at i+1, so b is read again; a is
                        // unchanged.
                        b = p[tour[i + 1]];
                        improved = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Also logged when the filters reject every node, not only when no file exists.
    /// </summary>
    [LoggerMessage(EventId = 350, Level = LogLevel.Warning, Message = "База точек сбора: нет точек (аддон не установлен или пусто по зоне) - маршрут не построен")]
    private static partial void LogNoFile(ILogger logger);

    [LoggerMessage(EventId = 351, Level = LogLevel.Information, Message = "База точек сбора: в зоне {Zone} мало точек ({Count}) - маршрут не построен")]
    private static partial void LogTooFew(ILogger logger, string zone, int count);

    [LoggerMessage(EventId = 352, Level = LogLevel.Information, Message = "База точек сбора: {Zone} ({Kind}) - точек {Total}, остановок {Stops}, круг ~{Length} ярдов -> {File}")]
    private static partial void LogBuilt(ILogger logger, string zone, string kind, int total, int stops, int length, string file);

    public const string DATA_MINE_FILE = @"MiningData.lua";
    public const string DATA_HERB_FILE = @"HerbalismData.lua";
    public const float MERGE_YARDS = 25f; // склейка дублей базы аддона
    public const int MIN_NODES = 4; // меньше точек - маршрут не строится
    public const float DEFAULT_RADIUS_YARDS = 1500f; // радиус отбора точек вокруг игрока
    public const float REBUILD_MOVE_YARDS = 300f; // пересчет круга только отъехав дальше

    public const int DANGER_LEVEL_GAP = 4; // ±4
    public const int SKILLUP_RANGE = 75; // кольцо навыка, в котором узел ещё даёт повышение

    private readonly ILogger<GatherMateRoutes> logger;
    private readonly DataConfig dataConfig;
    private readonly WowProcess process;
    private readonly WorldMapAreaDB worldMapAreaDB;
    /// <summary>
    /// Guards lastBuild and the rebuild in Build.
    /// </summary>
    private readonly Lock buildLock = new();
    private BuildCache? lastBuild;
    /// <summary>
    /// Single-entry cache for RecommendZones, replaced on each miss.
    /// </summary>
    private (int Skill, bool Ore, int Continent, bool All, ZoneTip[] Cached) zoneTipCache;

    public GatherMateRoutes(ILogger<GatherMateRoutes> logger, DataConfig dataConfig, WowProcess process,
        WorldMapAreaDB worldMapAreaDB)
    {
        this.logger = logger;
        this.dataConfig = dataConfig;
        this.process = process;
        this.worldMapAreaDB = worldMapAreaDB;
    }
}
