using Core.GOAP;

namespace Core.Session;

/// <summary>
/// Keeps the record of the running bot: starts it at the bot's start, writes it once a minute
/// ("auto save") and a last time at stop ("Stopped").
/// </summary>
public sealed class GrindSessionRecorder(IGrindSessionDAO dao, PlayerReader player)
{
    public const int SAVE_EVERY_MS = 60_000;

    private GrindSession? session;
    private SessionStat? stat;
    private int moneyFrom;
    private DateTime savedAt;

    public GrindSession? Current => session;

    public void Begin(string mode, string? pathName, SessionStat stat, DateTime now)
    {
        this.stat = stat;
        moneyFrom = player.Money.Value;
        savedAt = now;
        session = new GrindSession
        {
            SessionId = Guid.NewGuid(),
            Mode = mode,
            PathName = pathName,
            SessionStart = now,
            SessionEnd = now,
            LevelFrom = player.Level.Value,
            XpFrom = player.PlayerXpPercent,
        };
        Write("auto save", now);
    }

    public void Tick(DateTime now)
    {
        if (session != null && (now - savedAt).TotalMilliseconds >= SAVE_EVERY_MS)
            Write("auto save", now);
    }

    public void End(DateTime now)
    {
        if (session == null)
            return;
        Write("Stopped", now);
        session = null;
    }

    private void Write(string reason, DateTime now)
    {
        GrindSession s = session!;
        s.SessionEnd = now;
        s.LevelTo = player.Level.Value;
        s.XpTo = player.PlayerXpPercent;
        s.MoneyGained = player.Money.Value - moneyFrom;
        s.MobsKilled = stat!.Kills;
        s.Death = stat.Deaths;
        s.Reason = reason;
        dao.Save(s);
        savedAt = now;
    }
}
