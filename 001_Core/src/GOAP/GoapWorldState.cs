namespace Core.GOAP;

/// <summary>
/// The world state the agent chooses by, read from the addon's bits and the player reader.
/// Damage taken: the health fell within the last <see cref="DAMAGE_MEMORY_MS"/>. Danger: in combat
/// while taking damage.
/// </summary>
public sealed class GoapWorldState(AddonBits bits, PlayerReader player)
{
    public const int DAMAGE_MEMORY_MS = 5000;

    private int lastHealth;
    private DateTime damagedAt;

    public IReadOnlyDictionary<GoapKey, bool> Read()
    {
        DateTime now = DateTime.UtcNow;
        int health = player.HealthCurrent;
        if (health < lastHealth)
            damagedAt = now;
        lastHealth = health;

        bool combat = bits.Combat();
        bool damaged = (now - damagedAt).TotalMilliseconds < DAMAGE_MEMORY_MS;
        return new Dictionary<GoapKey, bool>
        {
            [GoapKey.isdead] = bits.Dead(),
            [GoapKey.incombat] = combat,
            [GoapKey.damagetaken] = damaged,
            [GoapKey.dangercombat] = combat && damaged,
            [GoapKey.ismounted] = bits.Mounted(),
        };
    }
}
