namespace SharedLib;

/// <summary>Key strings in the user's form ("Alt+Home") and the game's bindings form ("ALT-HOME").</summary>
public static class KeyStringExt
{
    /// <summary>Splits modifiers off a key string; the last part is the key name.</summary>
    public static (string Name, ModifierKey Modifier) ParseKeyString(this string s)
    {
        var mod = ModifierKey.None;
        var parts = s.Split(['+', '-'], StringSplitOptions.TrimEntries);
        var name = parts[^1];
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToUpperInvariant())
            {
                case "SHIFT": mod |= ModifierKey.Shift; break;
                case "CTRL" or "CONTROL": mod |= ModifierKey.Ctrl; break;
                case "ALT": mod |= ModifierKey.Alt; break;
                // An empty part comes from a key that is itself '+' or '-' ("Ctrl+-").
                case "" when i == parts.Length - 2: name = s[^1..]; break;
            }
        }
        return (name, mod);
    }

    /// <summary>The bindings-file prefix of the modifiers, in the game's order: "ALT-CTRL-SHIFT-".</summary>
    public static string ToPrefix(this ModifierKey m)
        => (m.HasFlag(ModifierKey.Alt) ? "ALT-" : "")
           + (m.HasFlag(ModifierKey.Ctrl) ? "CTRL-" : "")
           + (m.HasFlag(ModifierKey.Shift) ? "SHIFT-" : "");
}
