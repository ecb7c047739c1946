using SharedLib;

namespace Core;

/// <summary>The client's key bindings the bot cares about, one binding per addon frame after the count it announces.</summary>
public sealed class KeyBindingsReader
{
    private readonly Dictionary<BindingID, (ConsoleKey Key, ModifierKey Modifiers)> bindings = [];
    private readonly Dictionary<BindingID, (ConsoleKey Key, ModifierKey Modifiers)> secondary = [];
    private int expected;

    public IReadOnlyDictionary<BindingID, (ConsoleKey Key, ModifierKey Modifiers)> Bindings => bindings;
    public IReadOnlyDictionary<BindingID, (ConsoleKey Key, ModifierKey Modifiers)> SecondaryBindings => secondary;

    /// <summary>Every binding the addon announced has come.</summary>
    public bool IsInitialized => expected > 0 && bindings.Count + secondary.Count >= expected;

    public void Update(int[] data)
    {
        expected = data[AddonCells.BINDING_COUNT];
        int cell = data[AddonCells.BINDING];
        BindingID id = (BindingID)(cell >> 16);
        if (id == BindingID.None) return;
        var map = (cell & 0x8000) != 0 ? secondary : bindings;
        map[id] = ((ConsoleKey)(cell & 0xFF), (ModifierKey)((cell >> 8) & 0x7F));
    }

    public void Reset()
    {
        bindings.Clear();
        secondary.Clear();
        expected = 0;
    }
}
