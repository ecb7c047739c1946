using Core.Database;
using SharedLib;

namespace Core;

/// <summary>Where a spell rank of the profile stands at the class trainer.</summary>
public enum TrainableState
{
    Trainable,
    Known,
    /// <summary>A higher rank is already known.</summary>
    Superseded,
    /// <summary>The character is below the rank's level.</summary>
    Locked,
    /// <summary>The spell is not in the client's data.</summary>
    Unknown,
}

/// <summary>The trainer's view of a profile's spell ranks against the spellbook.</summary>
public static class TrainerSpells
{
    /// <summary>The index of the highest rank in the book (0 when none): every rank below it is settled.</summary>
    public static int FirstUnsettledRank(int[] ranks, SpellBookReader book)
    {
        for (int i = ranks.Length - 1; i > 0; i--)
            if (book.Contains(ranks[i]))
                return i;
        return 0;
    }

    /// <summary>The rank's state; <paramref name="spell"/> is always overwritten: its entry, or default when unknown.</summary>
    public static TrainableState GetState(int spellId, SpellBookReader book, SpellDB db, int playerLevel, ref Spell spell)
    {
        spell = db.Spells.TryGetValue(spellId, out Spell s) ? s : default;
        if (book.Contains(spellId)) return TrainableState.Known;
        if (spell.Id == 0) return TrainableState.Unknown;
        return spell.Level > playerLevel ? TrainableState.Locked : TrainableState.Trainable;
    }
}
