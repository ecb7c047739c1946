namespace SharedLib;

/// <summary>Modifiers held with a key; combinations are or-ed.</summary>
[Flags]
public enum ModifierKey
{
    None = 0,
    Shift = 1,
    Ctrl = 2,
    Alt = 4,
}
