using SharedLib;

namespace Game;

/// <summary>
/// Presses keys in the game as a player would: each key is held a random time a little longer than
/// asked. <see cref="ChatLock"/> keeps two chat commands from typing into one chat box at once.
/// </summary>
public sealed class WowProcessInput(IKeyboardInput keyboard) : IMouseInput
{
    public const int DEFAULT_PRESS_MS = 40;

    /// <summary>The addon's flush button, bound to Shift+PageDown (BindingCheck's CUSTOM_FLUSH).</summary>
    public const ConsoleKey FLUSH_KEY = ConsoleKey.PageDown;
    public const ModifierKey FLUSH_MODIFIER = ModifierKey.Shift;

    public Lock ChatLock { get; } = new();

    public void KeyDown(ConsoleKey key) => keyboard.KeyDown(key);

    public void KeyUp(ConsoleKey key) => keyboard.KeyUp(key);

    /// <summary>Holds <paramref name="key"/> for <paramref name="ms"/> and up to half as long again; a cancelled token ends the hold early.</summary>
    public void PressRandom(ConsoleKey key, int ms, CancellationToken token)
    {
        KeyDown(key);
        token.WaitHandle.WaitOne(ms + Random.Shared.Next(ms / 2 + 1));
        KeyUp(key);
    }

    public void PressRandomWithModifier(ConsoleKey key, ModifierKey modifier, int ms, CancellationToken token)
    {
        keyboard.ModifierDown(modifier);
        PressRandom(key, ms, token);
        keyboard.ModifierUp(modifier);
    }

    public void SendText(string text) => keyboard.SendText(text);

    /// <summary>Makes the addon send all its data again.</summary>
    public void PressFlushKey() => PressRandomWithModifier(FLUSH_KEY, FLUSH_MODIFIER, DEFAULT_PRESS_MS, CancellationToken.None);
}
