namespace Core;

/// <summary>Where one data cell is on the captured frame (its centre, in pixels).</summary>
public readonly record struct DataFrame(int Index, int X, int Y);

/// <summary>The calibrated layout: the cells' places, the colour table measured then, and whether HDR was on.</summary>
public sealed class DataFrameConfig
{
    public DataFrame[] Frames { get; set; } = [];

    /// <summary>Observed shade to true shade; null = the screen passes colours unchanged.</summary>
    public ColorLut? Colors { get; set; }

    public bool? Hdr { get; set; }
}
