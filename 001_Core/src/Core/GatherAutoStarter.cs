using System.Numerics;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharedLib;

namespace Core;

/// <summary>
/// Запуск одной кнопкой: по выбору (травы, руда, рыба, прокачка) берёт базовый профиль из папки
/// классов, подставляет маршрут зоны персонажа (база GatherMate2, лунки рыбы или готовый маршрут
/// зоны) и пишет итог в <c>class/_auto</c>; этот профиль грузит бот и стартует.
/// </summary>
public sealed partial class GatherAutoStarter(
    ILogger<GatherAutoStarter> logger,
    IBotController bot,
    DataConfig dataConfig,
    GatherMateRoutes routes,
    FishingPools fishingPools,
    WorldMapAreaDB worldMapAreaDB,
    PlayerReader playerReader,
    EquipmentReader equipment)
{
    public const string AUTO_FOLDER = "_auto";
    public const string GATHER_PROFILE = "Gather.json";
    public const string FISH_PROFILE = "Fish.json";
    public const string GUIDE_PROFILE = "Guide.json";

    /// <summary>Что собирать; меняет GatherPicker.</summary>
    public GatherChoice Choice { get; set; }

    /// <summary>Рыбалка по лункам зоны <see cref="FishMapId"/> вместо одного места.</summary>
    public bool FishPools { get; set; }

    /// <summary>Зона рыбалки (UiMapId); 0 - рыбачить там, где стоит персонаж.</summary>
    public int FishMapId { get; set; }

    /// <summary>Рыба для лунок (<see cref="FishingPools.Kinds"/>); null - любая.</summary>
    public string? FishKind { get; set; }

    public GatherPlan Resolve(GatherChoice choice)
    {
        bool herbs = choice != GatherChoice.Ore;
        bool ore = choice != GatherChoice.Herbs;

        if (ore && equipment.MiningSkill <= 0)
            return Fail(herbs, ore, string.Empty, "Нет навыка горного дела - руду собирать нельзя.");
        if (herbs && equipment.HerbalismSkill <= 0)
            return Fail(herbs, ore, string.Empty, "Нет навыка травничества - травы собирать нельзя.");
        if (!File.Exists(Path.Join(dataConfig.Class, GATHER_PROFILE)))
            return Fail(herbs, ore, string.Empty, $"Нет базового профиля {GATHER_PROFILE}.");
        if (!worldMapAreaDB.TryGet(playerReader.UIMapId.Value, out WorldMapArea area))
            return Fail(herbs, ore, string.Empty, "Зона персонажа неизвестна - войдите в мир.");

        string zone = ZoneNamesRu.Ru(area.AreaName);
        string? route = routes.Build(area.UIMapId, ore, herbs, playerReader.MapPos, equipment.MiningSkill, equipment.HerbalismSkill)
            ?? ZoneRoute(area, ore, herbs);
        if (route == null)
            return Fail(herbs, ore, zone, $"{zone}: нет маршрута - установите базу точек или перейдите в другую зону.");

        string what = herbs && ore ? "травы и руда" : herbs ? "травы" : "руда";
        return new GatherPlan(GATHER_PROFILE, route, herbs, ore, zone,
            $"{zone}: {what}, маршрут {Path.GetFileNameWithoutExtension(route.Replace('\\', '/'))}", null!);
    }

    /// <summary>
    /// Готовый маршрут зоны в папке путей: <c>&lt;AreaID&gt;_&lt;AreaName&gt;_&lt;vein|herb|both&gt;.json</c>,
    /// как у построенных по базе точек, но без суффикса _gm.
    /// </summary>
    private string? ZoneRoute(WorldMapArea area, bool ore, bool herbs)
    {
        string file = $"{area.AreaID}_{area.AreaName}_{(ore ? herbs ? "both" : "vein" : "herb")}.json";
        return File.Exists(Path.Join(dataConfig.Path, file)) ? file : null;
    }

    private static GatherPlan Fail(bool herbs, bool ore, string zone, string error)
        => new(string.Empty, string.Empty, herbs, ore, zone, string.Empty, error);

    /// <summary>Зоны континента персонажа, где выбранный навык ещё растёт: «руда: Зона (точек), ...».</summary>
    public string ZoneTipsText()
    {
        int continent = worldMapAreaDB.GetMapId(playerReader.UIMapId.Value);
        if (continent < 0) return string.Empty;

        List<string> parts = [];
        if (Choice != GatherChoice.Herbs) Tips("руда", equipment.MiningSkill, true);
        if (Choice != GatherChoice.Ore) Tips("травы", equipment.HerbalismSkill, false);
        return string.Join("; ", parts);

        void Tips(string what, int skill, bool ore)
        {
            var tips = routes.RecommendZones(skill, ore, continent);
            if (tips.Length > 0)
                parts.Add(what + ": " + string.Join(", ", tips.Select(t => $"{ZoneNamesRu.Ru(t.Zone)} ({t.Nodes})")));
        }
    }

    public GatherPlan Start(GatherChoice choice)
    {
        var plan = Resolve(choice);
        if (!plan.Ok) return plan;

        string? error = Launch(GATHER_PROFILE, $"gather_{choice.ToString().ToLowerInvariant()}.json", profile =>
        {
            var gather = profile["Gather"] as JObject ?? new JObject();
            gather["Herbs"] = plan.Herbs;
            gather["Ore"] = plan.Ore;
            profile["Gather"] = gather;
            profile["Paths"] = new JArray(new JObject { ["Id"] = 1, ["PathFilename"] = plan.Route });
        });
        return error == null ? plan : plan with { Error = error };
    }

    /// <summary>Рыбалка по выбору FishPicker; текст ошибки или null, если бот запущен.</summary>
    public string? StartFish()
    {
        if (equipment.FishingSkill <= 0) return "Нет навыка рыбной ловли.";

        string? route = null;
        Vector3 spot = default;
        int spotMap = 0;
        if (FishMapId > 0)
        {
            if (!worldMapAreaDB.TryGet(FishMapId, out WorldMapArea area))
                return "Выбранной зоны нет в данных карты.";
            if (FishPools)
            {
                Vector3 here = playerReader.UIMapId.Value == FishMapId ? playerReader.MapPos : default;
                route = fishingPools.BuildRoute(FishMapId, FishKind, here);
                if (route == null) return $"{ZoneNamesRu.Ru(area.AreaName)}: мало лунок для маршрута.";
            }
            else if (fishingPools.ZoneSpot(FishMapId, playerReader.WorldPos, playerReader.UIMapId.Value) is { } found)
            {
                spot = found.World;
                spotMap = found.Map;
            }
            else
                return $"{ZoneNamesRu.Ru(area.AreaName)}: нет известных мест рыбы.";
        }

        return Launch(FISH_PROFILE, "fish.json", profile =>
        {
            profile["PoolFishing"] = route != null;
            if (route != null)
                profile["Paths"] = new JArray(new JObject { ["Id"] = 1, ["PathFilename"] = route });
            profile["FishSpot"] = JToken.FromObject(new { spot.X, spot.Y, spot.Z });
            profile["FishSpotMap"] = spotMap;
        });
    }

    /// <summary>Прокачка по маршруту, который аддон уже выбрал; сообщение для страницы.</summary>
    public string StartGuide()
        => Launch(GUIDE_PROFILE, "guide.json", _ => { }) ?? "Маршрут выбран, бот запущен.";

    /// <summary>
    /// Базовый профиль + правки -> <c>class/_auto/&lt;name&gt;</c>, загрузка и старт бота.
    /// Текст ошибки или null.
    /// </summary>
    private string? Launch(string baseProfile, string name, Action<JObject> edit)
    {
        string basePath = Path.Join(dataConfig.Class, baseProfile);
        if (!File.Exists(basePath)) return $"Нет базового профиля {baseProfile}.";

        var profile = JObject.Parse(File.ReadAllText(basePath));
        edit(profile);
        Directory.CreateDirectory(Path.Join(dataConfig.Class, AUTO_FOLDER));
        string file = Path.Join(AUTO_FOLDER, name);
        File.WriteAllText(Path.Join(dataConfig.Class, file), profile.ToString(Formatting.Indented));

        bot.LoadClassProfile(file);
        if (!bot.IsBotActive)
            bot.ToggleBotStatus(false);
        if (!bot.IsBotActive) return "Бот не запустился - смотрите журнал.";

        LogStarted(logger, file);
        return null;
    }

    [LoggerMessage(EventId = 440, Level = LogLevel.Information, Message = "Автозапуск: профиль {File}")]
    private static partial void LogStarted(ILogger logger, string file);
}
