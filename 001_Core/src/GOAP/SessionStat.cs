namespace Core.GOAP;

/// <summary>What the current run has counted so far: kills, deaths and its start.</summary>
public sealed class SessionStat
{
    public DateTime Start { get; } = DateTime.UtcNow;

    public int Kills { get; set; }

    public int Deaths { get; set; }
}
