using System.Numerics;
using Newtonsoft.Json;
using SharedLib;

namespace Core;

/// <summary>
/// One key of a class profile: its name, the key text as the profile writes it ("1", "F", "F5")
/// and the action bar slot it sits on.
/// </summary>
public sealed class KeyAction
{
    public string Name { get; set; } = string.Empty;

    public string Key { get; set; } = string.Empty;

    public int Slot { get; set; }

    /// <summary>The modifier held with the key.</summary>
    public ModifierKey Modifier { get; set; }

    /// <summary>The planner's cost of the goal that this key drives.</summary>
    public float Cost { get; set; }

    /// <summary>The world points the key's goal walks; its last point is where the goal acts.</summary>
    public Vector3[] Path { get; set; } = [];

    /// <summary>The key's goal may mount for the walk.</summary>
    public bool UseMount { get; set; }

    /// <summary>The condition, set by the bot when it builds the key's goal, under which the goal may run.</summary>
    [JsonIgnore]
    public Func<bool> Requirement { get; set; } = () => true;

    public bool CanRun() => Requirement();

    /// <summary>The key to press: a digit is its number-row key, any other text names the key.</summary>
    [JsonIgnore]
    public ConsoleKey ConsoleKey
    {
        get
        {
            string text = Key.Trim();
            if (text.Length == 1 && char.IsDigit(text[0]))
                text = "D" + text;
            return Enum.TryParse(text, true, out ConsoleKey key) ? key : default;
        }
    }
}

/// <summary>A list of keys pressed in order.</summary>
public sealed class KeyActions
{
    public KeyAction[] Sequence { get; set; } = [];
}
