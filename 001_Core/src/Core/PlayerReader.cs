using System.Numerics;
using SharedLib;

namespace Core;

/// <summary>The player's and the target's values from the addon's cells.</summary>
public sealed class PlayerReader(WorldMapAreaDB worldMapAreaDB)
{
    public RecordInt Level { get; } = new();
    public RecordInt UIMapId { get; } = new();
    public RecordInt Money { get; } = new();

    public UnitRace Race { get; private set; }
    public UnitClass Class { get; private set; }

    public Faction Faction => Race switch
    {
        UnitRace.Human or UnitRace.Dwarf or UnitRace.NightElf or UnitRace.Gnome => Faction.Alliance,
        UnitRace.Orc or UnitRace.Undead or UnitRace.Tauren or UnitRace.Troll => Faction.Horde,
        _ => Faction.None,
    };

    public int HealthCurrent { get; private set; }
    public int HealthMax { get; private set; }
    public int PTCurrent { get; private set; }
    public int PTMax { get; private set; }
    public int PlayerXpPercent { get; private set; }

    /// <summary>Map percent (0-100) on the current zone's map.</summary>
    public Vector3 MapPos { get; private set; }
    public Vector3 MapPosNoZ => new(MapPos.X, MapPos.Y, 0);
    public Vector3 WorldPos { get; private set; }

    /// <summary>The current guide step's point on the zone's map (map percent); zero when the step has none.</summary>
    public Vector3 GuideMapPos { get; private set; }

    /// <summary>The zone of <see cref="UIMapId"/>; default when the map data does not know it.</summary>
    public WorldMapArea WorldMapArea => worldMapAreaDB.TryGet(UIMapId.Value, out WorldMapArea area) ? area : default;

    /// <summary>Facing, radians.</summary>
    public float Direction { get; private set; }

    public int CastSpellId { get; private set; }

    public int TargetLevel { get; private set; }
    public int TargetHealth { get; private set; }
    public int TargetHealthMax { get; private set; }

    public AuraCount AuraCount { get; private set; }

    /// <summary>No maximum health read: the health cells are not painted (loading screen) or not read yet.</summary>
    public bool HealthUnreadable => HealthMax == 0;

    public int HealthPercent() => HealthMax == 0 ? 0 : HealthCurrent * 100 / HealthMax;
    public int PTPercentage() => PTMax == 0 ? 0 : PTCurrent * 100 / PTMax;
    public int TargetHealthPercent() => TargetHealthMax == 0 ? 0 : TargetHealth * 100 / TargetHealthMax;
    public bool IsCasting() => CastSpellId != 0;

    public void Update(int[] data)
    {
        Level.Update(data[AddonCells.LEVEL]);
        UIMapId.Update(data[AddonCells.UI_MAP_ID]);
        Money.Update(data[AddonCells.MONEY_HIGH] * 1_000_000 + data[AddonCells.MONEY_LOW]);

        int raceClass = data[AddonCells.RACE_CLASS];
        Race = (UnitRace)((raceClass >> 8) & 0xFF);
        Class = (UnitClass)(raceClass & 0xFF);

        HealthCurrent = data[AddonCells.HEALTH];
        HealthMax = data[AddonCells.HEALTH_MAX];
        PTCurrent = data[AddonCells.POWER];
        PTMax = data[AddonCells.POWER_MAX];
        PlayerXpPercent = data[AddonCells.XP_PERCENT];

        MapPos = new Vector3(data[AddonCells.MAP_X] / 1000f, data[AddonCells.MAP_Y] / 1000f, 0);
        WorldPos = new Vector3(World(data[AddonCells.WORLD_X]), World(data[AddonCells.WORLD_Y]), World(data[AddonCells.WORLD_Z]));
        GuideMapPos = new Vector3(data[AddonCells.GUIDE_X] / 1000f, data[AddonCells.GUIDE_Y] / 1000f, 0);
        Direction = data[AddonCells.DIRECTION] / 100_000f;
        CastSpellId = data[AddonCells.CAST_SPELL];

        TargetLevel = data[AddonCells.TARGET_LEVEL];
        TargetHealth = data[AddonCells.TARGET_HEALTH];
        TargetHealthMax = data[AddonCells.TARGET_HEALTH_MAX];
        AuraCount = AuraCount.From(data[AddonCells.AURAS]);
    }

    private static float World(int cell) => (cell - AddonCells.WORLD_OFFSET) / 100f;
}
