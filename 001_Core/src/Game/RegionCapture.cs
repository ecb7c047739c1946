using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;

namespace Game;

/// <summary>
/// One region of the captured frames, copied out of each new frame while <see cref="Request"/> names
/// it (<see cref="Rectangle.Empty"/>: none): tightly packed BGRA32, in the frame's pixel coordinates.
/// </summary>
public sealed class RegionCapture
{
    private readonly Lock sync = new();
    private Rectangle request;
    private Rectangle area;
    private byte[] pixels = [];
    private long frame;

    public Rectangle Request
    {
        get { lock (sync) return request; }
        set { lock (sync) request = value; }
    }

    /// <summary>Copies the requested region, clipped to the frame, out of a new frame.</summary>
    internal void Store(Image<Bgra32> image)
    {
        lock (sync)
        {
            Rectangle r = Rectangle.Intersect(request, image.Bounds());
            if (r.Width <= 0 || r.Height <= 0)
                return;
            int stride = r.Width * 4;
            if (pixels.Length < stride * r.Height)
                pixels = new byte[stride * r.Height];
            for (int y = 0; y < r.Height; y++)
            {
                Span<Bgra32> row = image.DangerousGetPixelRowMemory(r.Y + y).Span.Slice(r.X, r.Width);
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(row).CopyTo(pixels.AsSpan(y * stride, stride));
            }
            area = r;
            frame++;
        }
    }

    /// <summary>
    /// The latest copy into <paramref name="pixels"/> (grown when short) and its <paramref name="area"/>;
    /// false when there is none newer than the caller's <paramref name="frame"/>.
    /// </summary>
    public bool TryCopy(ref byte[] pixels, ref Rectangle area, ref long frame)
    {
        lock (sync)
        {
            if (this.frame == 0 || this.frame == frame)
                return false;
            int size = this.area.Width * this.area.Height * 4;
            if (pixels == null || pixels.Length < size)
                pixels = new byte[size];
            Buffer.BlockCopy(this.pixels, 0, pixels, 0, size);
            area = this.area;
            frame = this.frame;
            return true;
        }
    }
}
