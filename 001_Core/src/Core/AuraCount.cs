namespace Core;

/// <summary>How many buffs and debuffs the player and the target carry; one cell, 6 bits each.</summary>
public readonly record struct AuraCount(int PlayerBuff, int PlayerDebuff, int TargetBuff, int TargetDebuff)
{
    public static AuraCount From(int cell)
        => new((cell >> 18) & 63, (cell >> 12) & 63, (cell >> 6) & 63, cell & 63);

    public override string ToString() => $"{PlayerBuff}/{PlayerDebuff} - {TargetBuff}/{TargetDebuff}";
}
