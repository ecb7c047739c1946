using Core;
using Core.Database;
using Game;
using Microsoft.Extensions.Logging.Abstractions;
using SharedLib;
using Tests.Data;

namespace Tests.Gather;

/// <summary>The starter over the real readers and route builders, in a scratch data folder.</summary>
internal sealed class GatherKit
{
    public readonly DataConfig Data = new(TestData.Scratch());
    public readonly PlayerReader Player;
    public readonly EquipmentReader Equipment = new(new ItemDB(TestData.Shipped, new IconDB(TestData.Shipped, TestData.Settings("http://127.0.0.1:5999"))));
    public readonly IBotController Bot;
    public readonly BotDouble BotState;
    public readonly GatherAutoStarter Starter;

    public GatherKit()
    {
        Directory.CreateDirectory(Data.Class);
        Directory.CreateDirectory(Data.Path);
        // The map table and the class profiles are copied into the scratch folder, so tests can
        // delete or write files without touching the shipped data.
        File.Copy(Path.Join(TestData.Shipped.Root, WorldMapAreaDB.FILE), Path.Join(Data.Root, WorldMapAreaDB.FILE));
        foreach (var file in Directory.GetFiles(TestData.Shipped.Class))
            File.Copy(file, Path.Join(Data.Class, Path.GetFileName(file)));
        foreach (var kind in new[] { "herb", "vein", "both" })
            File.WriteAllText(Path.Join(Data.Path, $"12_Elwynn_{kind}.json"), "[{\"X\":40,\"Y\":80},{\"X\":45,\"Y\":75},{\"X\":40,\"Y\":80}]");

        var maps = new WorldMapAreaDB(Data);
        Player = new PlayerReader(maps);
        (Bot, BotState) = BotDouble.Create(Data);
        Starter = new GatherAutoStarter(NullLogger<GatherAutoStarter>.Instance, Bot, Data,
            new GatherMateRoutes(NullLogger<GatherMateRoutes>.Instance, Data, new WowProcess(), maps),
            new FishingPools(NullLogger<FishingPools>.Instance, Data, maps), maps, Player, Equipment);
    }

    /// <summary>The player stands at map (45 %, 75 %) of the zone, world point <paramref name="world"/>.</summary>
    public void At(int uiMapId, float worldX = 0, float worldY = 0)
    {
        var data = new int[AddonCells.COUNT];
        data[AddonCells.UI_MAP_ID] = uiMapId;
        // Map coordinates are in thousandths of a percent, so 45_000 is 45 % and 75_000 is 75 %.
        data[AddonCells.MAP_X] = 45_000;
        data[AddonCells.MAP_Y] = 75_000;
        // World yards are stored in hundredths and shifted by WORLD_OFFSET. For example, -10650 is
        // written as -1_065_000 + WORLD_OFFSET.
        data[AddonCells.WORLD_X] = (int)(worldX * 100) + AddonCells.WORLD_OFFSET;
        data[AddonCells.WORLD_Y] = (int)(worldY * 100) + AddonCells.WORLD_OFFSET;
        data[AddonCells.WORLD_Z] = AddonCells.WORLD_OFFSET;
        Player.Update(data);
    }

    /// <summary>Profession 1 mining, 2 herbalism, 3 fishing at <paramref name="rank"/>.</summary>
    public void Skill(int profession, int rank)
    {
        var data = new int[AddonCells.COUNT];
        // The profession sits in the high 16 bits and the rank in the low 16. For example, 1 << 16
        // | 80 = 65616.
        data[AddonCells.SKILL] = profession << 16 | rank;
        Equipment.Update(data);
    }
}
