using System.Numerics;
using Newtonsoft.Json;
using SharedLib;

namespace Core;

/// <summary>
/// The zones of the world map by UiMapId, from <c>worldmaparea.json</c> in the data folder, and
/// the conversion between world coordinates (yards) and map coordinates (0-100 % of the zone,
/// X from west to east, Y from north to south).
/// </summary>
public sealed class WorldMapAreaDB
{
    public const string FILE = "worldmaparea.json";
    /// <summary>Half the width of a continent: 64 tiles of 533.33 yards.</summary>
    public const float WORLD_HALF_SIZE = 17066.666f;

    private readonly Dictionary<int, WorldMapArea> areas;

    public WorldMapAreaDB(DataConfig dataConfig)
    {
        var rows = JsonConvert.DeserializeObject<WorldMapArea[]>(File.ReadAllText(Path.Join(dataConfig.Root, FILE))) ?? [];
        areas = rows.ToDictionary(a => a.UIMapId);
    }

    public bool TryGet(int uiMapId, out WorldMapArea area) => areas.TryGetValue(uiMapId, out area);

    /// <summary>The continent of the zone, or -1 for a zone not in the data.</summary>
    public int GetMapId(int uiMapId) => areas.TryGetValue(uiMapId, out var area) ? area.MapID : -1;

    public static Vector3 ToMap_FlipXY(Vector3 world, in WorldMapArea area)
        => new((area.LocLeft - world.Y) / (area.LocLeft - area.LocRight) * 100f,
               (area.LocTop - world.X) / (area.LocTop - area.LocBottom) * 100f,
               world.Z);

    private static Vector3 ToWorld_FlipXY(Vector3 map, in WorldMapArea area)
        => new(area.LocTop - map.Y / 100f * (area.LocTop - area.LocBottom),
               area.LocLeft - map.X / 100f * (area.LocLeft - area.LocRight),
               map.Z);

    /// <summary>Map point of a zone to world; a zone not in the data gives the zero (unknown) point.</summary>
    public Vector3 ToWorld_FlipXY(int uiMapId, Vector3 map)
        => areas.TryGetValue(uiMapId, out var area) ? ToWorld_FlipXY(map, area) : default;

    /// <summary>World points of a zone to map points, in place; unchanged for a zone not in the data.</summary>
    public void ToMap_FlipXY(int uiMapId, Vector3[] points)
    {
        if (!areas.TryGetValue(uiMapId, out var area))
            return;
        for (int i = 0; i < points.Length; i++)
            points[i] = ToMap_FlipXY(points[i], area);
    }

    /// <summary>A world point the game can report: not the zero point, and inside a continent's bounds.</summary>
    public static bool PlausibleWorld(Vector3 world)
        => world != Vector3.Zero && MathF.Abs(world.X) <= WORLD_HALF_SIZE && MathF.Abs(world.Y) <= WORLD_HALF_SIZE;
}
