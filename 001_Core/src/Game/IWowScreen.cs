using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Game;

/// <summary>The latest captured frame of the game window.</summary>
public interface IScreenImageProvider
{
    Image<Bgra32> ScreenImage { get; }
}

/// <summary>The minimap as the addon reports it (no reading yet: <see cref="MinimapSettings.IsValid"/> off).</summary>
public interface IMinimapImageProvider
{
    MinimapSettings MinimapSettings { get; }
}

/// <summary>The minimap's size in pixels, its zoom step out of <see cref="ZoomLevels"/> and whether it rotates.</summary>
public readonly record struct MinimapSettings(int Width, int Zoom, int ZoomLevels, bool RotateMinimap)
{
    public bool IsValid => Width > 0 && ZoomLevels > 0;
}

/// <summary>A screen that also copies the buff bar's region out of each frame.</summary>
public interface IBuffBarImageProvider
{
    RegionCapture? BuffBar { get; }
}

/// <summary>
/// Captures the game window: <see cref="Update"/> takes a new frame into
/// <see cref="IScreenImageProvider.ScreenImage"/>; <see cref="ScreenRect"/> is where that frame lies on
/// the desktop. While <see cref="EnablePostProcess"/> is on, the frame is kept fresh for viewing and
/// <see cref="OnChanged"/> is raised with each new one.
/// </summary>
public interface IWowScreen : IScreenImageProvider
{
    bool Enabled { get; set; }
    bool EnablePostProcess { get; set; }
    Rectangle ScreenRect { get; }

    event Action? OnChanged;

    void Update();
}
