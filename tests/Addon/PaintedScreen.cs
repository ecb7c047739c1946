using System.Text;
using Core;
using Game;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Tests.Addon;

/// <summary>A screen whose frame is painted in the addon's cell layout: cell i is a 3x3 block at (3i, 0).</summary>
internal sealed class PaintedScreen : WowScreenBase
{
    public const int CELL = 3;

    /// <summary>Added to every channel on the way to the screen, as a display that shifts colours.</summary>
    public int Shift { get; set; }

    /// <summary>Tall enough below the cells for a buff bar button.</summary>
    private readonly Image<Bgra32> painted = new(AddonCells.COUNT * CELL, 40);

    protected override bool Capture(ref Image<Bgra32> frame, out Rectangle rect)
    {
        frame = painted;
        rect = painted.Bounds();
        return true;
    }

    public PaintedScreen() => Paint(AddonCells.CONTROL, Control());

    public static int Control()
    {
        Rgb24 c = IAddonDataProvider.LastColor;
        return c.R << 16 | c.G << 8 | c.B;
    }

    public PaintedScreen Paint(int cell, int value)
    {
        byte S(int v) => (byte)Math.Min(255, v + Shift);
        Bgra32 px = new(S(value >> 16 & 0xFF), S(value >> 8 & 0xFF), S(value & 0xFF), 255);
        for (int x = 0; x < CELL; x++)
            for (int y = 0; y < CELL; y++)
                painted[cell * CELL + x, y] = px;
        return this;
    }

    /// <summary>UTF-8 text into consecutive cells, 3 bytes each, zero padded.</summary>
    public PaintedScreen PaintText(int first, int cells, string text)
    {
        byte[] b = Encoding.UTF8.GetBytes(text);
        for (int i = 0; i < cells; i++)
        {
            int v = 0;
            for (int k = 0; k < 3; k++)
                v = v << 8 | (i * 3 + k < b.Length ? b[i * 3 + k] : 0);
            Paint(first + i, v);
        }
        return this;
    }

    /// <summary>Writes frame_config.json in the current folder: every cell's centre, with <paramref name="lut"/>.</summary>
    public static void WriteConfig(ColorLut? lut = null)
        => File.WriteAllText(FrameConfig.FILENAME, JsonConvert.SerializeObject(new DataFrameConfig
        {
            Frames = [.. Enumerable.Range(0, AddonCells.COUNT).Select(i => new DataFrame(i, i * CELL + 1, 1))],
            Colors = lut,
        }));
}
