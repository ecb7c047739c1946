namespace Core;

/// <summary>The texture on each action bar slot (1..120), one slot per addon frame; 0 = empty.</summary>
public sealed class ActionBarTextureReader
{
    public const int SLOTS = 120;

    private readonly int[] textures = new int[SLOTS + 1];

    /// <summary>(slot, texture) when a slot's texture changes.</summary>
    public event Action<int, int>? TextureChanged;

    public bool TryGetTexture(int slot, out int textureId)
    {
        textureId = slot is >= 1 and <= SLOTS ? textures[slot] : 0;
        return slot is >= 1 and <= SLOTS;
    }

    public bool HasAction(int slot) => TryGetTexture(slot, out int texture) && texture != 0;

    public void Update(int[] data)
    {
        int slot = data[AddonCells.ACTION_SLOT];
        int texture = data[AddonCells.ACTION_TEXTURE];
        if (slot is < 1 or > SLOTS || textures[slot] == texture) return;
        textures[slot] = texture;
        TextureChanged?.Invoke(slot, texture);
    }

    public void Reset() => Array.Clear(textures);
}
