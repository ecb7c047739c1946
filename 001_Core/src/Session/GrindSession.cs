namespace Core.Session;

/// <summary>
/// One run of the bot, as /History shows it. Money is in copper; a value the run could not know
/// (gathered nodes outside gathering, honour outside battlegrounds) stays null.
/// </summary>
public sealed class GrindSession
{
    public Guid SessionId { get; set; }
    public string Mode { get; set; } = string.Empty;
    public string? PathName { get; set; }
    public DateTime SessionStart { get; set; }
    public DateTime SessionEnd { get; set; }
    public DateTime SessionStartToLocalTime => SessionStart.ToLocalTime();
    public int TotalTimeInMinutes => (int)(SessionEnd - SessionStart).TotalMinutes;

    public int LevelFrom { get; set; }
    public int LevelTo { get; set; }
    public int XpFrom { get; set; }
    public int XpTo { get; set; }

    /// <summary>Experience gained, from the levels and the percent of the level at start and end.</summary>
    public float ExpGetInBotSession => ExperienceTable.Total(LevelTo, XpTo) - ExperienceTable.Total(LevelFrom, XpFrom);

    public float ExperiencePerHour => TotalTimeInMinutes <= 0 ? 0 : ExpGetInBotSession * 60f / TotalTimeInMinutes;

    public long? MoneyGained { get; set; }
    public int? Gathered { get; set; }
    public int? HonorGained { get; set; }
    public int MobsKilled { get; set; }
    public int Death { get; set; }

    /// <summary>"Stopped" once the bot was stopped; "auto save" while it runs (or when it closed without a stop).</summary>
    public string? Reason { get; set; }
}

/// <summary>The experience each level of the classic client takes, to count experience across level-ups.</summary>
public static class ExperienceTable
{
    // Experience from level N to N + 1, for N = 1..59.
    private static readonly int[] ToNext =
    [
        400, 900, 1400, 2100, 2800, 3600, 4500, 5400, 6500, 7600,
        8800, 10100, 11400, 12900, 14400, 16000, 17700, 19400, 21300, 23200,
        25200, 27300, 29400, 31700, 34000, 36400, 38900, 41400, 44300, 47400,
        50800, 54500, 58600, 62800, 67100, 71600, 76100, 80800, 85700, 90700,
        95800, 101000, 106300, 111800, 117500, 123200, 129100, 135100, 141200, 147500,
        153900, 160400, 167100, 173900, 180800, 187900, 195000, 202300, 209800,
    ];

    /// <summary>Experience from level 1 to <paramref name="level"/> and <paramref name="percent"/> of it.</summary>
    public static float Total(int level, int percent)
    {
        float total = 0;
        for (int l = 1; l < level && l <= ToNext.Length; l++)
            total += ToNext[l - 1];
        if (level >= 1 && level <= ToNext.Length)
            total += ToNext[level - 1] * percent / 100f;
        return total;
    }
}
