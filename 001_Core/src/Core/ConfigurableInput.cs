using Game;

namespace Core;

/// <summary>
/// The bot's keys over the game input: movement keys held down and released (pressed again only
/// when their state changes, unless forced), timed presses and the profile's keys.
/// </summary>
public sealed class ConfigurableInput(WowProcessInput input, ClassConfiguration classConfig, CancellationTokenSource cts)
{
    /// <summary>How long a profile key is held.</summary>
    public const int PRESS_MS = 50;

    public ConsoleKey ForwardKey => ConsoleKey.W;
    public ConsoleKey BackwardKey => ConsoleKey.S;
    public ConsoleKey TurnLeftKey => ConsoleKey.A;
    public ConsoleKey TurnRightKey => ConsoleKey.D;

    private bool forward, backward;

    public void StartForward(bool forced = false)
    {
        if (forward && !forced) return;
        forward = true;
        input.KeyDown(ForwardKey);
    }

    public void StopForward(bool forced = false)
    {
        if (!forward && !forced) return;
        forward = false;
        input.KeyUp(ForwardKey);
    }

    public void StartBackward(bool forced = false)
    {
        if (backward && !forced) return;
        backward = true;
        input.KeyDown(BackwardKey);
    }

    public void StopBackward(bool forced = false)
    {
        if (!backward && !forced) return;
        backward = false;
        input.KeyUp(BackwardKey);
    }

    /// <summary>Holds <paramref name="key"/> for exactly <paramref name="ms"/>, unless the bot stops first.</summary>
    public void PressFixed(ConsoleKey key, int ms, CancellationToken token)
    {
        input.KeyDown(key);
        token.WaitHandle.WaitOne(ms);
        input.KeyUp(key);
    }

    public void PressRandom(KeyAction key) => input.PressRandom(key.ConsoleKey, PRESS_MS, cts.Token);

    public void PressRandom(ConsoleKey key) => input.PressRandom(key, PRESS_MS, cts.Token);

    /// <summary>The profile's Interact key: interacts with the target or the object under it.</summary>
    public void PressInteract() => PressRandom(classConfig.Interact);

    public void PressJump(CancellationToken token) => input.PressRandom(ConsoleKey.Spacebar, PRESS_MS, token);

    /// <summary>Escape: the game drops the current target first.</summary>
    public void PressClearTarget(CancellationToken token = default) => input.PressRandom(ConsoleKey.Escape, PRESS_MS, token);
}
