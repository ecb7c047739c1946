using Core.Database;
using SharedLib;

namespace Core;

/// <summary>The spells the character knows, one spell id per addon frame after the count it announces.</summary>
public sealed class SpellBookReader(SpellDB spellDB)
{
    private readonly HashSet<int> known = [];
    private int expected;

    /// <summary>Changes whenever a spell is added or the book is reset.</summary>
    public int Hash { get; private set; }

    public int[] SpellIds { get; private set; } = [];

    public int Count => SpellIds.Length;

    /// <summary>The addon announced its spells and every one of them has come.</summary>
    public bool AllRanksReceived => expected > 0 && Count >= expected;

    public bool Contains(int spellId) => known.Contains(spellId);

    /// <summary>True when the spell is in the book; <paramref name="spell"/> is its database entry (or just its id).</summary>
    public bool TryGetValue(int spellId, ref Spell spell)
    {
        if (!known.Contains(spellId)) return false;
        spell = spellDB.Spells.TryGetValue(spellId, out Spell s) ? s : new Spell { Id = spellId };
        return true;
    }

    public void Update(int[] data)
    {
        expected = data[AddonCells.SPELLBOOK_COUNT];
        int id = data[AddonCells.SPELLBOOK_SPELL];
        if (id == 0 || !known.Add(id)) return;
        SpellIds = [.. SpellIds, id];
        Hash = HashCode.Combine(Hash, id);
    }

    public void Reset()
    {
        known.Clear();
        SpellIds = [];
        expected = 0;
        Hash = HashCode.Combine(Hash, -1);
    }
}
