using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Core.Goals;

/// <summary>
/// Finds the fishing bobber in the game's frames and sees the catch splash. The watched area is the
/// middle of the frame, where the bobber lands (clear of the addon's cells, the bars and the cast bar),
/// cut into <see cref="BLOCK"/>-pixel blocks, each reduced to its mean colour.
/// <see cref="Baseline"/> takes the water before the cast; <see cref="Locate"/> finds the bobber as the
/// block that changed most against it; <see cref="Learn"/> records each block's still look and how far
/// the ripple of the water moves it; <see cref="Detect"/> counts the blocks that leave that range by
/// <see cref="HOT_MARGIN"/> - around the bobber once located, else in the whole area. Masked rectangles
/// (windows over the game, in capture coordinates) are never looked at.
/// </summary>
public sealed class BobberDetector
{
    public const int BLOCK = 8;

    // The watched area, as parts of the frame's width and height.
    public const float AREA_LEFT = 0.2f, AREA_RIGHT = 0.8f, AREA_TOP = 0.1f, AREA_BOTTOM = 0.65f;

    // A block's change is the sum over R, G and B of the change of its mean (0..765). The bobber
    // changes its block by at least this much against the water before the cast.
    public const float LOCATE_MIN_CHANGE = 60f;

    // Once located, only the blocks within this many pixels of the bobber are watched.
    public const int WATCH_RADIUS = 48;

    // A block is hot when it is further than its learned ripple plus this margin from its still
    // look; this many hot blocks make a splash.
    public const float HOT_MARGIN = 45f;
    public const int MIN_HOT_BLOCKS = 3;

    private Rectangle area;
    private int cols, rows;
    private float[] current = [], baseline = [], still = [], ripple = [];
    private int learned;
    private IReadOnlyList<Rectangle> mask = [];

    public bool Located { get; private set; }

    /// <summary>Where the bobber is, in capture coordinates: the centre of the block that changed most.</summary>
    public Point Splash { get; private set; }

    /// <summary>Frames watched for the splash since the cast.</summary>
    public int Frames { get; private set; }

    /// <summary>Hot blocks in the last frame watched.</summary>
    public int LastHotBlocks { get; private set; }

    public void SetMask(IReadOnlyList<Rectangle> rects) => mask = rects;

    /// <summary>The water before a cast; a new cast starts over.</summary>
    public void Baseline(Image<Bgra32> image, Rectangle rect)
    {
        Sample(image, rect);
        baseline = (float[])current.Clone();
        Located = false;
        learned = 0;
        Frames = 0;
        LastHotBlocks = 0;
    }

    public bool Locate(Image<Bgra32> image, Rectangle rect)
    {
        Located = false;
        if (!Sample(image, rect) || baseline.Length == 0)
            return false;

        int best = -1;
        float bestChange = LOCATE_MIN_CHANGE;
        for (int k = 0; k < cols * rows; k++)
        {
            if (!Open(k)) continue;
            float change = Change(baseline, k);
            if (change < bestChange) continue;
            bestChange = change;
            best = k;
        }
        if (best < 0)
            return false;

        Splash = Centre(best);
        Located = true;
        return true;
    }

    public void Learn(Image<Bgra32> image, Rectangle rect)
    {
        if (!Sample(image, rect) || learned == 0)
        {
            still = (float[])current.Clone();
            ripple = new float[cols * rows];
            learned = 1;
            return;
        }
        learned++;
        for (int k = 0; k < cols * rows; k++)
        {
            ripple[k] = MathF.Max(ripple[k], Change(still, k));
            for (int c = k * 3; c < k * 3 + 3; c++)
                still[c] += (current[c] - still[c]) / learned;
        }
    }

    /// <summary>True when this frame shows the splash. A frame that finds nothing learned is learned.</summary>
    public bool Detect(Image<Bgra32> image, Rectangle rect)
    {
        Frames++;
        LastHotBlocks = 0;
        if (learned == 0 || !Sample(image, rect))
        {
            Learn(image, rect);
            return false;
        }

        int hot = 0;
        for (int k = 0; k < cols * rows; k++)
        {
            if (Open(k) && Change(still, k) > ripple[k] + HOT_MARGIN)
                hot++;
        }
        LastHotBlocks = hot;
        return hot >= MIN_HOT_BLOCKS;
    }

    public void Reset()
    {
        area = default;
        cols = rows = 0;
        current = baseline = still = ripple = [];
        learned = 0;
        mask = [];
        Located = false;
        Splash = default;
        Frames = 0;
        LastHotBlocks = 0;
    }

    /// <summary>
    /// Reads the blocks' mean colours of the frame into <see cref="current"/>. False when the area
    /// changed since the last frame (the window was resized): what was taken on the old one is dropped.
    /// </summary>
    private bool Sample(Image<Bgra32> image, Rectangle rect)
    {
        int w = Math.Min(image.Width, rect.Width), h = Math.Min(image.Height, rect.Height);
        Rectangle a = Rectangle.FromLTRB((int)(w * AREA_LEFT), (int)(h * AREA_TOP), (int)(w * AREA_RIGHT), (int)(h * AREA_BOTTOM));
        bool same = a == area;
        if (!same)
        {
            area = a;
            cols = Math.Max(0, a.Width / BLOCK);
            rows = Math.Max(0, a.Height / BLOCK);
            current = new float[cols * rows * 3];
            baseline = still = ripple = [];
            learned = 0;
            Located = false;
        }
        else
            Array.Clear(current);

        float[] sums = current;
        int x0 = area.X, y0 = area.Y, width = cols * BLOCK, height = rows * BLOCK, stride = cols * 3;
        image.ProcessPixelRows(pixels =>
        {
            for (int y = 0; y < height; y++)
            {
                Span<Bgra32> row = pixels.GetRowSpan(y0 + y).Slice(x0, width);
                int at = y / BLOCK * stride;
                for (int x = 0; x < width; x++)
                {
                    int i = at + x / BLOCK * 3;
                    sums[i] += row[x].R;
                    sums[i + 1] += row[x].G;
                    sums[i + 2] += row[x].B;
                }
            }
        });
        for (int i = 0; i < sums.Length; i++)
            sums[i] /= BLOCK * BLOCK;
        return same;
    }

    private float Change(float[] from, int k)
        => MathF.Abs(current[k * 3] - from[k * 3]) + MathF.Abs(current[k * 3 + 1] - from[k * 3 + 1]) + MathF.Abs(current[k * 3 + 2] - from[k * 3 + 2]);

    private Point Centre(int k) => new(area.X + k % cols * BLOCK + BLOCK / 2, area.Y + k / cols * BLOCK + BLOCK / 2);

    /// <summary>Not masked, and near the bobber once it is located.</summary>
    private bool Open(int k)
    {
        Point c = Centre(k);
        if (Located)
        {
            int dx = c.X - Splash.X, dy = c.Y - Splash.Y;
            if (dx * dx + dy * dy > WATCH_RADIUS * WATCH_RADIUS) return false;
        }
        Rectangle block = new(c.X - BLOCK / 2, c.Y - BLOCK / 2, BLOCK, BLOCK);
        for (int i = 0; i < mask.Count; i++)
        {
            if (mask[i].IntersectsWith(block)) return false;
        }
        return true;
    }
}
