using SixLabors.ImageSharp.PixelFormats;

namespace Core;

/// <summary>Gives the decoded cells of the addon's latest frame.</summary>
public interface IAddonDataProvider
{
    /// <summary>The colour the addon paints its last (control) cell in.</summary>
    static readonly Rgb24 LastColor = new(0x5A, 0xC3, 0x2E);

    /// <summary>The cells of the last frame accepted, by <see cref="AddonCells"/> index.</summary>
    int[] Data { get; }

    /// <summary>Reads a new frame; false when there is none or its control cell is not the expected colour.</summary>
    bool Update();
}
