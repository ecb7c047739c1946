namespace Core;

/// <summary>The live state of the control cell: whether the reader still recognises the addon's colours.</summary>
public static class ColorCalibration
{
    /// <summary>Past this without a recognised control cell the colours are failing.</summary>
    public const int FAILING_MS = 5000;

    /// <summary>A reader that checked no frame for this long is not active.</summary>
    public const int ACTIVE_MS = 2000;

    public readonly record struct State(bool Active, bool EverOk, bool Failing, (int R, int G, int B) SeenLast);

    private static readonly Lock sync = new();
    private static DateTime lastCheck, lastOk, firstCheck;
    private static bool everOk;
    private static (int R, int G, int B) seenLast;

    /// <summary>Records one frame's control cell: <paramref name="ok"/> when it showed the expected colour.</summary>
    public static void Record(bool ok, (int R, int G, int B) seen)
    {
        lock (sync)
        {
            DateTime now = DateTime.UtcNow;
            if (firstCheck == default) firstCheck = now;
            lastCheck = now;
            seenLast = seen;
            if (ok)
            {
                lastOk = now;
                everOk = true;
            }
        }
    }

    public static State Health()
    {
        lock (sync)
        {
            DateTime now = DateTime.UtcNow;
            bool active = lastCheck != default && (now - lastCheck).TotalMilliseconds < ACTIVE_MS;
            DateTime since = everOk ? lastOk : firstCheck;
            return new State(active, everOk, active && (now - since).TotalMilliseconds > FAILING_MS, seenLast);
        }
    }
}
