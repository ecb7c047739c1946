using Game;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Core;

/// <summary>
/// Reads the addon's cells from the captured frame at the places the frame configuration names,
/// corrects their colours through the calibrated table and accepts the frame only when the control
/// cell shows <see cref="IAddonDataProvider.LastColor"/>.
/// </summary>
public sealed class AddonDataProvider(IWowScreen screen) : IAddonDataProvider
{
    private readonly int[] cells = new int[AddonCells.COUNT];
    private DataFrameConfig? config;

    public int[] Data { get; } = new int[AddonCells.COUNT];

    public bool Update()
    {
        // Calibration may be done while the program runs: the file is looked for until it is there.
        if (config == null)
        {
            if (!FrameConfig.Exists()) return false;
            config = FrameConfig.Load();
        }

        screen.Update();
        Image<Bgra32> image = screen.ScreenImage;

        ColorLut lut = config.Colors ?? ColorLut.Identity;
        Bgra32 control = default;
        bool whole = false;
        foreach (DataFrame cell in config.Frames)
        {
            if ((uint)cell.Index >= AddonCells.COUNT || cell.X < 0 || cell.Y < 0 || cell.X >= image.Width || cell.Y >= image.Height)
                continue;
            Bgra32 px = image[cell.X, cell.Y];
            cells[cell.Index] = lut.Decode(px);
            if (cell.Index == AddonCells.CONTROL)
            {
                control = px;
                whole = true;
            }
        }

        Rgb24 last = IAddonDataProvider.LastColor;
        bool ok = whole && cells[AddonCells.CONTROL] == (last.R << 16 | last.G << 8 | last.B);
        ColorCalibration.Record(ok, (control.R, control.G, control.B));
        if (ok)
            Array.Copy(cells, Data, cells.Length);
        return ok;
    }
}
