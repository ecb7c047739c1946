/*
 * Watches one process's audio for a sustained loud burst followed by a clear pause. A background
 * thread polls the meter every POLL_MS, keeps the loudest sample in each BUCKET_MS bucket and
 * passes it to Feed. OnBucket learns a background level from quiet buckets and sets a threshold
 * above it, then tracks runs of buckets above that threshold. When a long enough loud run ends in
 * a long enough gap, HeardAt and HeardPeak are set for readers on other threads.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Core.Goals;

public sealed class TransportSoundListener : IDisposable
{
    public const int POLL_MS = 5;
    public const int BUCKET_MS = 40;
    public const int HISTORY = 200;
    public const int MIN_BUCKETS = 50;
    public const float MIN_RISE = 0.05f;
    public const float SPREADS = 6f;
    public const int MIN_LOUD_MS = 600;
    public const int MAX_LOUD_MS = 8000;
    public const int GAP_MS = 400;

    private readonly WowAudioMeter meter = new();
    /// <summary>
    /// Ring buffer of bucket peaks: head is the next slot to write, count the filled slots, capped
    /// at HISTORY.
    /// </summary>
    private readonly float[] history = new float[HISTORY];
    private readonly float[] sorted = new float[HISTORY];
    private int count, head;
    private Thread? thread;
    private volatile bool running;
    private int loudBuckets;
    private int quietBuckets;
    private float runPeak;
    private long heardTicks;

    public bool Attached => meter.Available;
    public float Background { get; private set; }
    public float Threshold { get; private set; }
    public float HeardPeak { get; private set; }

    public DateTime HeardAt
    {
        get
        {
            long t = Interlocked.Read(ref heardTicks);
            // Zero ticks means nothing has been heard since the last Clear.
            return t == 0 ? default : new DateTime(t, DateTimeKind.Utc);
        }
    }

    public bool Running => running;

    // The listener is worthless without the meter, and a refusal - a process gone, an
    // audio client already holding a hook - is ordinary, not a fault.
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
        // Stopping first means no old loop shares the reset state; Join waits at most 200 ms.
        Stop();
        Clear();
        running = true;
        thread = new Thread(Loop) { IsBackground = true, Name = "TransportSoundListener" };
        thread.Start();
    }

    public void Stop()
    {
        running = false;
        thread?.Join(200);
        thread = null;
    }

    public void Clear()
    {
        count = 0;
        head = 0;
        loudBuckets = 0;
        quietBuckets = 0;
        runPeak = 0f;
        Background = 0f;
        Threshold = 0f;
        Interlocked.Exchange(ref heardTicks, 0);
    }

    // Returns true exactly when this bucket completed a boat horn.
    public bool Feed(float peak, DateTime now)
    {
        if (!OnBucket(peak)) return false;
        // Interlocked lets HeardAt read the ticks whole from another thread.
        Interlocked.Exchange(ref heardTicks, now.Ticks);
        return true;
    }

    private void Loop()
    {
        long deadline = Environment.TickCount64;
        float bucketPeak = 0f;

        while (running)
        {
            float p;
            try { p = meter.Peak(); }
            catch (Exception ex) when (ex is COMException or InvalidCastException) { break; }

            if (p > bucketPeak) bucketPeak = p;

            long now = Environment.TickCount64;
            // Each bucket runs from the last flush, so at 5 ms sleeps it spans about eight polls.
            if (now - deadline >= BUCKET_MS)
            {
                Feed(bucketPeak, DateTime.UtcNow);
                bucketPeak = 0f;
                deadline = now;
            }

            Thread.Sleep(POLL_MS);
        }
    }

    private bool OnBucket(float peak)
    {
        // The first MIN_BUCKETS buckets only seed the background, loud or not.
        if (count < MIN_BUCKETS)
        {
            AddHistory(peak);
            return false;
        }

        var (back, sigma) = Stats();
        Background = back;
        // The threshold is at least MIN_RISE above the median: background 0.02 with sigma 0.005
        // gives 6×0.005 = 0.03, so the threshold is 0.07.
        Threshold = back + MathF.Max(MIN_RISE, SPREADS * sigma);

        bool loud = peak > Threshold;

        if (loudBuckets == 0)
        {
            // The background is learned on quiet ground only, so a run is never folded into it.
            if (!loud)
            {
                AddHistory(peak);
                return false;
            }
            loudBuckets = 1;
            quietBuckets = 0;
            runPeak = peak;
            return false;
        }

        // loudBuckets counts every bucket since the run began, quiet dips included.
        loudBuckets++;
        if (loud)
        {
            quietBuckets = 0;
            runPeak = MathF.Max(runPeak, peak);
        }
        else
        {
            quietBuckets++;
        }

        // 8000 ms is 200 buckets.
        if (loudBuckets * BUCKET_MS > MAX_LOUD_MS)
        {
            // A run this long cannot be a boat: once a full quiet gap follows, it is dropped
            // without completing, and the next loud bucket starts a fresh run.
            AddHistory(peak);
            if (!loud && quietBuckets * BUCKET_MS > GAP_MS) loudBuckets = 0;
            return false;
        }

        // A run ends only after 11 quiet buckets in a row, since 10 give exactly 400 ms.
        if (quietBuckets * BUCKET_MS <= GAP_MS) return false;

        // Only the trailing gap is removed: 20 loud then 11 quiet buckets gives (31−11)×40 = 800
        // ms, which passes MIN_LOUD_MS.
        int ms = (loudBuckets - quietBuckets) * BUCKET_MS;
        loudBuckets = 0;
        AddHistory(peak);

        if (ms < MIN_LOUD_MS) return false;

        HeardPeak = runPeak;
        return true;
    }

    private void AddHistory(float peak)
    {
        history[head] = peak;
        head = (head + 1) % HISTORY;
        if (count < HISTORY) count++;
    }

    private (float Background, float Sigma) Stats()
    {
        // Statistics use a copy so the ring order stays intact.
        Array.Copy(history, sorted, count);
        var span = sorted.AsSpan(0, count);
        span.Sort();
        float median = span[count / 2];

        for (int i = 0; i < count; i++)
            span[i] = MathF.Abs(span[i] - median);
        span.Sort();

        // The median absolute deviation times 1.4826 estimates a normal standard deviation.
        float sigma = span[count / 2] * 1.4826f;
        return (median, sigma);
    }

    public void Dispose() => Stop();
}
