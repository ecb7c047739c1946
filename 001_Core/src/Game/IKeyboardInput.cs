using SharedLib;

namespace Game;

/// <summary>Keys and text into the game window: each key goes down and up, modifiers are held around keys.</summary>
public interface IKeyboardInput
{
    void KeyDown(ConsoleKey key);
    void KeyUp(ConsoleKey key);
    void ModifierDown(ModifierKey modifier);
    void ModifierUp(ModifierKey modifier);
    void SendText(string text);
}
