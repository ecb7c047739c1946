using System.Collections.Concurrent;
using Core.Database;
using Core.Talents;
using SharedLib;

namespace Core;

/// <summary>
/// The talents the addon sends, one per frame: every talent of the class with its rank, after the
/// count it announces. Only invested talents are kept, by a key made of their tab, tier and column.
/// </summary>
public sealed class TalentReader(PlayerReader playerReader, TalentDB talentDB, SpellDB spellDB)
{
    private readonly ConcurrentDictionary<int, Talent> talents = new();
    private readonly ConcurrentDictionary<int, int> spells = new();
    private readonly HashSet<int> received = [];
    private readonly HashSet<int> unknown = [];

    public IReadOnlyDictionary<int, Talent> Talents => talents;

    /// <summary>Talent key to the spell id of its current rank.</summary>
    public IReadOnlyDictionary<int, int> Spells => spells;

    public int Count => talents.Count;

    /// <summary>How many talents the addon announced; -1 until it does.</summary>
    public int ExpectedCount { get; private set; } = -1;

    public int ReceivedCount => received.Count;

    /// <summary>Invested talents whose place is not in the talent database.</summary>
    public int UnknownCount => unknown.Count;

    public void Update(int[] data)
    {
        if (data[AddonCells.TALENT_COUNT] > 0)
            ExpectedCount = data[AddonCells.TALENT_COUNT];

        int cell = data[AddonCells.TALENT];
        int tab = (cell >> 12) & 0xF, tier = (cell >> 8) & 0xF, column = (cell >> 4) & 0xF, rank = cell & 0xF;
        if (tab == 0 || tier == 0 || column == 0) return;

        // Never 0: tab is at least 1.
        int key = tab * 10000 + tier * 100 + column;
        received.Add(key);
        if (rank == 0)
        {
            talents.TryRemove(key, out _);
            spells.TryRemove(key, out _);
            unknown.Remove(key);
            return;
        }

        int spellId = SpellOf(tab, tier, column, rank);
        if (spellId == 0) unknown.Add(key);
        else unknown.Remove(key);
        string name = spellId != 0 && spellDB.Spells.TryGetValue(spellId, out Spell spell) ? spell.Name : string.Empty;
        talents[key] = new Talent(tab, tier, column, rank, name);
        if (spellId != 0) spells[key] = spellId;
    }

    private int SpellOf(int tab, int tier, int column, int rank)
    {
        TalentTreeElement[][] trees = talentDB.GetTalentTreesForClass(playerReader.Class);
        if (tab > trees.Length) return 0;
        foreach (TalentTreeElement t in trees[tab - 1])
            if (t.TierID == tier - 1 && t.ColumnIndex == column - 1 && t.SpellIds != null && rank <= t.SpellIds.Length)
                return t.SpellIds[rank - 1];
        return 0;
    }

    public void Reset()
    {
        talents.Clear();
        spells.Clear();
        received.Clear();
        unknown.Clear();
        ExpectedCount = -1;
    }
}
