namespace Core;

/// <summary>
/// Paces the bot by the addon's frames: <see cref="Update"/> returns once the next frame has been
/// read, so a goal sees fresh values on each tick. The bot's token ends every wait at stop.
/// </summary>
public sealed class Wait : IDisposable
{
    /// <summary>Longest wait for a frame: without the game no frame comes, and the bot still ticks.</summary>
    public const int FRAME_TIMEOUT_MS = 250;

    private readonly IAddonReader reader;
    private readonly CancellationTokenSource cts;
    private readonly AutoResetEvent frame = new(false);

    public Wait(IAddonReader reader, CancellationTokenSource cts)
    {
        this.reader = reader;
        this.cts = cts;
        reader.AddonDataChanged += OnFrame;
    }

    private void OnFrame() => frame.Set();

    /// <summary>Waits for the next frame, at most <see cref="FRAME_TIMEOUT_MS"/>.</summary>
    public void Update() => WaitHandle.WaitAny([frame, cts.Token.WaitHandle], FRAME_TIMEOUT_MS);

    /// <summary>Waits <paramref name="ms"/> unless the bot stops first.</summary>
    public void Fixed(int ms) => cts.Token.WaitHandle.WaitOne(ms);

    /// <summary>
    /// Checks <paramref name="condition"/> on each frame until it holds or <paramref name="timeoutMs"/>
    /// passed. Returns the milliseconds it took, or -1 on timeout or stop.
    /// </summary>
    public int Until(int timeoutMs, Func<bool> condition)
    {
        DateTime start = DateTime.UtcNow;
        while (!cts.IsCancellationRequested)
        {
            int elapsed = (int)(DateTime.UtcNow - start).TotalMilliseconds;
            if (condition())
                return elapsed;
            if (elapsed >= timeoutMs)
                break;
            WaitHandle.WaitAny([frame, cts.Token.WaitHandle], Math.Min(FRAME_TIMEOUT_MS, timeoutMs - elapsed));
        }
        return -1;
    }

    public void Dispose()
    {
        reader.AddonDataChanged -= OnFrame;
        frame.Dispose();
    }
}
