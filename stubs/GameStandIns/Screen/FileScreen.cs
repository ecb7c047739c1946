// Stand-in for the game window's capture (Game.WowScreenDXGI) off Windows: each frame is the image
// file that the setting TILT_SCREEN_IMAGE names (default: screen.png beside the program), read
// again whenever the file changes; the frame lies at the desktop's origin.
using Game;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace GameStandIns;

public sealed class FileScreen(string path) : WowScreenBase
{
    public const string ENV_IMAGE = "TILT_SCREEN_IMAGE";

    private DateTime loaded;

    public string Path { get; } = path;

    public static string Setting()
    {
        string? env = Environment.GetEnvironmentVariable(ENV_IMAGE);
        return string.IsNullOrWhiteSpace(env) ? System.IO.Path.Join(AppContext.BaseDirectory, "screen.png") : env;
    }

    protected override bool Capture(ref Image<Bgra32> frame, out Rectangle rect)
    {
        rect = default;
        if (!File.Exists(Path))
            return false;
        DateTime written = File.GetLastWriteTimeUtc(Path);
        if (written != loaded)
        {
            try
            {
                frame = Image.Load<Bgra32>(Path);
            }
            catch (Exception ex) when (ex is IOException or ImageFormatException)
            {
                return false; // being written: read on the next frame
            }
            loaded = written;
        }
        rect = new Rectangle(0, 0, frame.Width, frame.Height);
        return true;
    }
}
