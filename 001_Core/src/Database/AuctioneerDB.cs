using System.Numerics;
using Newtonsoft.Json;
using SharedLib;
using SharedLib.Extensions;

namespace Core.Database;

/// <summary>
/// Auction house clerks: continent, faction (None serves both) and world position, from
/// <c>auctioneers.json</c> in the data folder.
/// </summary>
public sealed class AuctioneerDB
{
    public const string FILE = "auctioneers.json";

    private sealed record Row(string Name, int MapID, Faction Faction, float X, float Y, float Z);

    private readonly Row[] rows;
    private readonly WorldMapAreaDB worldMapAreaDB;

    public AuctioneerDB(DataConfig dataConfig, WorldMapAreaDB worldMapAreaDB)
    {
        this.worldMapAreaDB = worldMapAreaDB;
        rows = JsonConvert.DeserializeObject<Row[]>(File.ReadAllText(Path.Join(dataConfig.Root, FILE))) ?? [];
    }

    /// <summary>
    /// The clerk nearest to the player on the continent of the player's zone who serves the
    /// player's faction; null when there is none.
    /// </summary>
    public Vector3? GetNearest(int uiMapId, Vector3 worldPos, Faction faction)
    {
        int map = worldMapAreaDB.GetMapId(uiMapId);
        Vector3? best = null;
        float bestDistance = float.MaxValue;
        foreach (var r in rows)
        {
            if (r.MapID != map || (r.Faction != Faction.None && r.Faction != faction))
                continue;
            var p = new Vector3(r.X, r.Y, r.Z);
            float d = worldPos.WorldDistanceXYTo(p);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = p;
            }
        }
        return best;
    }

    /// <summary>A clerk this close to a point stands there.</summary>
    public const float NAME_YARDS = 30f;

    /// <summary>The name of the clerk standing at <paramref name="worldPos"/>; null for none.</summary>
    public string? NameAt(Vector3 worldPos)
        => rows.Where(r => worldPos.WorldDistanceXYTo(new Vector3(r.X, r.Y, r.Z)) <= NAME_YARDS)
            .MinBy(r => worldPos.WorldDistanceXYTo(new Vector3(r.X, r.Y, r.Z)))?.Name;
}
