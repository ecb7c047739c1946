using Newtonsoft.Json;
using SixLabors.ImageSharp.PixelFormats;

namespace Core;

/// <summary>
/// The colour table measured at calibration: per channel, the true shade for each shade seen on the
/// capture. Exact when every true shade is still told apart (each table is a permutation); shades
/// that merged on the way to the screen make it lossy.
/// </summary>
public sealed class ColorLut
{
    public static readonly ColorLut Identity = new(Ramp(), Ramp(), Ramp());

    public byte[] R { get; }
    public byte[] G { get; }
    public byte[] B { get; }

    [JsonIgnore] public bool IsExact { get; }

    /// <summary>How many true shades no seen shade maps to, over the three channels.</summary>
    [JsonIgnore] public int Merged { get; }

    /// <summary>How many seen shades are read as another shade, over the three channels.</summary>
    [JsonIgnore] public int Shifted { get; }

    [JsonConstructor]
    public ColorLut(byte[] r, byte[] g, byte[] b)
    {
        R = r; G = g; B = b;
        foreach (byte[] t in (byte[][])[r, g, b])
        {
            Merged += 256 - t.Distinct().Count();
            for (int i = 0; i < 256; i++)
                if (t[i] != i) Shifted++;
        }
        IsExact = Merged == 0;
    }

    public int Decode(Bgra32 px) => (R[px.R] << 16) | (G[px.G] << 8) | B[px.B];

    private static byte[] Ramp() => Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
}
