/*
 * Classifies why a guide step has stalled, maps that reason to a skip decision, and counts forced
 * skips over a sliding one-hour window.
 */
namespace Core.Goals;

public static class GuideStallPolicy
{
    public static GuideStallReason Classify(GuideStep.Freshness freshness, bool killStep, bool xpProgressed,
        GuideTrainerVerdict trainer)
    {
        // Stale or missing guide state comes before trainer verdicts. A kill step with XP gain
        // counts as waiting for respawn, and anything else as no progress.
        if (freshness is GuideStep.Freshness.NotFresh or GuideStep.Freshness.Missing)
            return GuideStallReason.NoGuideState;
        if (trainer == GuideTrainerVerdict.NoMoney) return GuideStallReason.InsufficientMoney;
        if (trainer == GuideTrainerVerdict.NoMatch) return GuideStallReason.NothingToTrain;
        return killStep && xpProgressed
            ? GuideStallReason.WaitingForRespawn
            : GuideStallReason.ObjectiveNotProgressing;
    }

    public static GuideSkip Decide(GuideStallReason reason, int stallCount, int maxStalls, int forceSkipsInWindow)
    {
        // No guide state and respawn waits give None; every other reason gives Optional.
        return reason is GuideStallReason.NoGuideState or GuideStallReason.WaitingForRespawn
            ? GuideSkip.None
            : GuideSkip.Optional;
    }

    /// <summary>
    /// Сколько принудительных выходов было за скользящий час. Записи старше часа
    /// сначала выкидываются, потом считается остаток.
    /// </summary>
    public const int FORCE_SKIP_WINDOW_MS = 3_600_000;

    public const int MAX_FORCE_SKIPS_PER_WINDOW = 3;

    public static int CountRecent(List<DateTime> forceSkips, DateTime now)
    {
        // Removes old entries from the caller's list in place; an entry exactly one hour old is
        // kept and still counted.
        forceSkips.RemoveAll(t => (now - t).TotalMilliseconds > FORCE_SKIP_WINDOW_MS);
        return forceSkips.Count;
    }
}
