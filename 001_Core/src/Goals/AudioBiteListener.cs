using System.Runtime.InteropServices;

namespace Core.Goals;

/// <summary>
/// Hears the catch splash in the game's own sound. From <see cref="Start"/> the peak of the game's
/// audio session is taken in <see cref="BUCKET_MS"/> buckets; until <see cref="Armed"/> the buckets
/// only teach the background (median and spread of the quiet). Armed, a bucket above
/// <see cref="Threshold"/> is a bite, taken once by <see cref="TakeBite"/>.
/// </summary>
public sealed class AudioBiteListener
{
    public const int POLL_MS = 5;
    public const int BUCKET_MS = 20;
    public const int HISTORY = 200;

    // Buckets of background needed before a bite counts (0.4 s).
    public const int MIN_BUCKETS = 20;
    public const float MIN_RISE = 0.04f;
    public const float SPREADS = 6f;

    // Below this the game is taken as silent (sound off): no signal to go by.
    public const float SILENCE = 0.001f;

    private readonly WowAudioMeter meter = new();
    private readonly float[] history = new float[HISTORY];
    private readonly float[] sorted = new float[HISTORY];
    private int count, head;
    private float loudest;
    private int bite;
    private Thread? thread;
    private volatile bool running;
    private volatile bool armed;

    public bool Attached => meter.Available;

    /// <summary>Bites count only while armed; disarmed by <see cref="Stop"/>.</summary>
    public bool Armed { set => armed = value; }

    /// <summary>The background was learned and the game makes sound at all.</summary>
    public bool HasSignal => count >= MIN_BUCKETS && loudest > SILENCE;

    public float Background { get; private set; }
    public float Threshold { get; private set; }
    public float LastPeak { get; private set; }
    public float MaxArmedPeak { get; private set; }

    // A refusal - the process gone, no audio session yet - is ordinary, not a fault.
    public bool Attach(int processId)
    {
        try
        {
            return meter.Attach(processId);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or NotSupportedException)
        {
            return false;
        }
    }

    public void Start()
    {
        Stop();
        count = head = 0;
        loudest = Background = Threshold = LastPeak = MaxArmedPeak = 0f;
        Interlocked.Exchange(ref bite, 0);
        running = true;
        thread = new Thread(Loop) { IsBackground = true, Name = "AudioBiteListener" };
        thread.Start();
    }

    public void Stop()
    {
        running = false;
        armed = false;
        thread?.Join(BUCKET_MS * 10);
        thread = null;
    }

    /// <summary>True once for each bite heard since the last call.</summary>
    public bool TakeBite() => Interlocked.Exchange(ref bite, 0) != 0;

    private void Loop()
    {
        long deadline = Environment.TickCount64;
        float bucketPeak = 0f;
        while (running)
        {
            float p;
            try { p = meter.Peak(); }
            catch (Exception ex) when (ex is COMException or InvalidCastException) { break; }

            bucketPeak = MathF.Max(bucketPeak, p);
            long now = Environment.TickCount64;
            if (now - deadline >= BUCKET_MS)
            {
                Feed(bucketPeak);
                bucketPeak = 0f;
                deadline = now;
            }
            Thread.Sleep(POLL_MS);
        }
    }

    /// <summary>One bucket's peak: learned as background, or (armed, above the threshold) a bite.</summary>
    internal void Feed(float peak)
    {
        loudest = MathF.Max(loudest, peak);
        if (count >= MIN_BUCKETS)
        {
            (Background, float sigma) = Stats();
            Threshold = Background + MathF.Max(MIN_RISE, SPREADS * sigma);
            if (armed)
            {
                MaxArmedPeak = MathF.Max(MaxArmedPeak, peak);
                if (peak > Threshold)
                {
                    LastPeak = peak;
                    Interlocked.Exchange(ref bite, 1);
                    return; // a splash is never learned as background
                }
            }
        }
        history[head] = peak;
        head = (head + 1) % HISTORY;
        if (count < HISTORY) count++;
    }

    private (float Median, float Sigma) Stats()
    {
        Array.Copy(history, sorted, count);
        Span<float> span = sorted.AsSpan(0, count);
        span.Sort();
        float median = span[count / 2];
        for (int i = 0; i < count; i++)
            span[i] = MathF.Abs(span[i] - median);
        span.Sort();
        // Median absolute deviation times 1.4826 estimates the spread without the spikes.
        return (median, span[count / 2] * 1.4826f);
    }
}
