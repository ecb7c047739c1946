using SharedLib;

namespace Core;

/// <summary>The game's names of the keys whose names differ from <see cref="ConsoleKey"/>'s.</summary>
public static class KeyReader
{
    public static readonly IReadOnlyDictionary<ConsoleKey, string> ConsoleKeyToWoWKey = Build();

    /// <summary>
    /// Gives <paramref name="key"/> the key bound to its action bar slot (<see cref="KeyBindingDefaults"/>);
    /// false when the slot has none.
    /// </summary>
    public static bool ResolveFromSlot(KeyAction key)
    {
        if (KeyBindingDefaults.GetBySlot(key.Slot) is not { } binding) return false;
        key.Key = binding.ConsoleKey.ToString();
        key.Modifier = ModifierKey.None;
        return true;
    }

    /// <summary>The action bar slot of the bot's own macro, once placed (<see cref="IBotController.RequestSpellPlacement"/>); 0 = none.</summary>
    public static volatile int OwnMacroSlot;

    /// <summary>Points an action that has no key at the bot's own macro and gives it that slot's key; unchanged while no macro is placed.</summary>
    public static void AdoptOwnMacro(KeyAction key)
    {
        int slot = OwnMacroSlot;
        if (slot == 0) return;
        key.Slot = slot;
        ResolveFromSlot(key);
    }

    private static Dictionary<ConsoleKey, string> Build()
    {
        Dictionary<ConsoleKey, string> map = new()
        {
            [ConsoleKey.OemMinus] = "-",
            [ConsoleKey.OemPlus] = "=",
            [ConsoleKey.Spacebar] = "SPACE",
            [ConsoleKey.PageUp] = "PAGEUP",
            [ConsoleKey.PageDown] = "PAGEDOWN",
            [ConsoleKey.UpArrow] = "UP",
            [ConsoleKey.DownArrow] = "DOWN",
            [ConsoleKey.LeftArrow] = "LEFT",
            [ConsoleKey.RightArrow] = "RIGHT",
            [ConsoleKey.Multiply] = "NUMPADMULTIPLY",
            [ConsoleKey.Subtract] = "NUMPADMINUS",
            [ConsoleKey.Add] = "NUMPADPLUS",
            [ConsoleKey.Divide] = "NUMPADDIVIDE",
            [ConsoleKey.Decimal] = "NUMPADDECIMAL",
        };
        for (int i = 0; i <= 9; i++)
        {
            map[ConsoleKey.D0 + i] = i.ToString();
            map[ConsoleKey.NumPad0 + i] = "NUMPAD" + i;
        }
        return map;
    }
}
