using System.Numerics;
using SharedLib.Extensions;

namespace Core;

public interface IMountHandler
{
    bool IsMounted();
    bool CanMount();
    bool ShouldMount(Vector3 destination);
    void MountUp();
    void Dismount();
}

/// <summary>
/// Mounts and dismounts with the profile's Mount key (the key toggles: pressed while mounted, it
/// dismounts). The mounted state is the addon's.
/// </summary>
public sealed class MountHandler(ConfigurableInput input, ClassConfiguration classConfig, AddonBits bits, PlayerReader player, Wait wait) : IMountHandler
{
    /// <summary>How long a dismount waits for the addon to report it, so the key is not pressed twice.</summary>
    public const int DISMOUNT_WAIT_MS = 1000;

    /// <summary>A walk shorter than this is not worth the cast.</summary>
    public const float MIN_DISTANCE_TO_MOUNT = 40f;

    public static bool ShouldMount(float routeDistance) => routeDistance > MIN_DISTANCE_TO_MOUNT;

    public bool IsMounted() => bits.Mounted();

    public bool CanMount()
        => classConfig.UseMount && classConfig.Mount.ConsoleKey != default
           && !bits.Mounted() && !bits.Combat() && !bits.Swimming() && !bits.OnTaxi();

    public bool ShouldMount(Vector3 destination) => ShouldMount(player.WorldPos.WorldDistanceXYTo(destination));

    public void MountUp() => input.PressRandom(classConfig.Mount);

    public void Dismount()
    {
        if (!bits.Mounted())
            return;
        input.PressRandom(classConfig.Mount);
        wait.Until(DISMOUNT_WAIT_MS, () => !bits.Mounted());
    }
}
