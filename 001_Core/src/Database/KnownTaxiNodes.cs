using Newtonsoft.Json;
using SharedLib;

namespace Core.Database;

/// <summary>Flight masters: node id, name, continent, faction and world position, from <c>taxinodes.json</c>.</summary>
public sealed class KnownTaxiNodes
{
    public const string FILE = "taxinodes.json";

    public sealed record Node(int Id, string Name, int MapID, Faction Faction, float X, float Y, float Z);

    public IReadOnlyList<Node> Nodes { get; }

    public KnownTaxiNodes(DataConfig dataConfig)
    {
        Nodes = JsonConvert.DeserializeObject<Node[]>(File.ReadAllText(Path.Join(dataConfig.Root, FILE))) ?? [];
    }
}
