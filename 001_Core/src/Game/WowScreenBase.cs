using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Game;

/// <summary>
/// What every screen shares: the latest frame and where it lies, the buff bar's region copied out of
/// each frame, the minimap as the addon reports it, and the view that keeps the frame fresh every
/// <see cref="VIEW_MS"/> while <see cref="EnablePostProcess"/> is on. How a frame is taken is the
/// capture's own (<see cref="Capture"/>).
/// </summary>
public abstract class WowScreenBase : IWowScreen, IMinimapImageProvider, IBuffBarImageProvider
{
    public const int VIEW_MS = 200;

    private readonly Lock sync = new();
    private Image<Bgra32> image = new(1, 1);
    private volatile bool postProcess;
    private int viewing;

    public bool Enabled { get; set; } = true;

    public bool EnablePostProcess
    {
        get => postProcess;
        set
        {
            postProcess = value;
            if (value && Interlocked.Exchange(ref viewing, 1) == 0)
                new Thread(View) { IsBackground = true, Name = "ScreenView" }.Start();
        }
    }

    public Image<Bgra32> ScreenImage => image;
    public Rectangle ScreenRect { get; private set; }
    public RegionCapture BuffBar { get; } = new();

    /// <summary>Set by the addon's reader from the minimap values the addon paints.</summary>
    public MinimapSettings MinimapSettings { get; set; }

    public event Action? OnChanged;

    /// <summary>Takes a new frame while the capture is wanted (<see cref="Enabled"/> or a view is open).</summary>
    public void Update()
    {
        if (!Enabled && !postProcess)
            return;
        lock (sync)
        {
            if (!Capture(ref image, out Rectangle rect))
                return;
            ScreenRect = rect;
            BuffBar.Store(image);
        }
    }

    /// <summary>Copies the current frame into <paramref name="frame"/> (a new image when the size changed) and gives where it lies on the desktop; false when there is no frame.</summary>
    protected abstract bool Capture(ref Image<Bgra32> frame, out Rectangle rect);

    private void View()
    {
        do
        {
            while (postProcess)
            {
                Update();
                OnChanged?.Invoke();
                Thread.Sleep(VIEW_MS);
            }
            Volatile.Write(ref viewing, 0);
        }
        // Switched on again between the loop's end and the release: this thread goes on.
        while (postProcess && Interlocked.Exchange(ref viewing, 1) == 0);
    }
}
