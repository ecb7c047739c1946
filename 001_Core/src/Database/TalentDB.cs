using Newtonsoft.Json;
using SharedLib;

namespace Core.Database;

/// <summary>
/// The talent trees of each class, from <c>talents.json</c>: one row per talent with its class,
/// 0-based tab (the add-on's TabNum - 1), tier and column, and the spell id of each rank.
/// </summary>
public sealed class TalentDB
{
    public const string FILE = "talents.json";

    private readonly Row[] rows;

    private sealed record Row(UnitClass Class, int Tab, int Tier, int Column, int[] Spells);

    public TalentDB(DataConfig dataConfig)
    {
        rows = JsonConvert.DeserializeObject<Row[]>(File.ReadAllText(Path.Join(dataConfig.Root, FILE))) ?? [];
    }

    /// <summary>One array per tree in tab order; empty when the class has no talents here.</summary>
    public TalentTreeElement[][] GetTalentTreesForClass(UnitClass cls)
    {
        var own = rows.Where(r => r.Class == cls).ToArray();
        if (own.Length == 0)
            return [];
        var trees = new TalentTreeElement[own.Max(r => r.Tab) + 1][];
        for (int tab = 0; tab < trees.Length; tab++)
            trees[tab] = [.. own.Where(r => r.Tab == tab).Select(r => new TalentTreeElement(r.Tier, r.Column, r.Spells))];
        return trees;
    }
}
