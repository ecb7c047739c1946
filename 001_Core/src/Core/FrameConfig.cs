using System.IO;

namespace Core;

/// <summary>The calibrated layout of the addon's data cells on screen.</summary>
public static class FrameConfig
{
    public const string FILENAME = "frame_config.json";

    public static bool Exists() => File.Exists(FILENAME);
}
