namespace Core;

/// <summary>A default key of an action bar slot: the game's key name and its <see cref="ConsoleKey"/>.</summary>
public readonly record struct KeyBindingDefault(int Slot, string KeyName, ConsoleKey ConsoleKey);

/// <summary>
/// The keys the bot expects on the action bar slots: 1..9, 0, -, = on slots 1-12, F1..F12 on the
/// bottom left bar (61-72) and Num 1..Num 0 on the bottom right bar (49-58).
/// </summary>
public static class KeyBindingDefaults
{
    private static readonly KeyBindingDefault[] Defaults = Build();

    public static KeyBindingDefault? GetBySlot(int slot)
        => Array.Find(Defaults, d => d.Slot == slot) is { KeyName: not null } d ? d : null;

    /// <summary>By the game's key name ("1", "F5", "NUMPAD3").</summary>
    public static KeyBindingDefault? GetByKeyName(string name)
        => Array.Find(Defaults, d => string.Equals(d.KeyName, name, StringComparison.OrdinalIgnoreCase)) is { KeyName: not null } d ? d : null;

    private static KeyBindingDefault[] Build()
    {
        List<KeyBindingDefault> list = [];
        ConsoleKey[] main = [ConsoleKey.D1, ConsoleKey.D2, ConsoleKey.D3, ConsoleKey.D4, ConsoleKey.D5, ConsoleKey.D6,
            ConsoleKey.D7, ConsoleKey.D8, ConsoleKey.D9, ConsoleKey.D0, ConsoleKey.OemMinus, ConsoleKey.OemPlus];
        for (int i = 0; i < 12; i++)
        {
            list.Add(new(1 + i, KeyReader.ConsoleKeyToWoWKey[main[i]], main[i]));
            list.Add(new(61 + i, "F" + (i + 1), ConsoleKey.F1 + i));
        }
        for (int i = 1; i <= 10; i++)
            list.Add(new(48 + i, "NUMPAD" + i % 10, ConsoleKey.NumPad0 + i % 10));
        return [.. list];
    }
}
