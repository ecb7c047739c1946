namespace Core;

/// <summary>Targets a creature by its name with the game's <c>/target</c> command and waits for the addon to show it.</summary>
public sealed class NpcNameTargeting(ExecGameCommand chat, IAddonReader reader, Wait wait)
{
    /// <summary>How long the addon gets to report the new target.</summary>
    public const int TARGET_TIMEOUT_MS = 1000;

    /// <summary>True once the addon reports <paramref name="name"/> as the target.</summary>
    public bool Target(string name)
    {
        chat.Run("/target " + name);
        return wait.Until(TARGET_TIMEOUT_MS, () => reader.TargetName == name) >= 0;
    }
}
