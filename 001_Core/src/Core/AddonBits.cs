namespace Core;

/// <summary>The addon's yes/no state, one bit each in the <see cref="AddonCells.BITS"/> cell.</summary>
public sealed class AddonBits
{
    private int bits;

    /// <summary>The addon's frame counter of the frame these bits came from.</summary>
    public long Sample { get; private set; }

    public void Update(int[] data)
    {
        bits = data[AddonCells.BITS];
        Sample = data[AddonCells.SAMPLE];
    }

    public void Reset()
    {
        bits = 0;
        Sample = 0;
    }

    private bool Is(int bit) => (bits & (1 << bit)) != 0;

    public bool Combat() => Is(0);
    public bool Target() => Is(1);
    public bool Target_Hostile() => Is(2);
    public bool Dead() => Is(3);
    public bool Swimming() => Is(4);
    public bool Drowning() => Is(5);
    public bool Channeling() => Is(6);
    public bool OnTaxi() => Is(7);
    public bool AuctionFrameShown() => Is(8);
    public bool NotAuctionFrameShown() => !AuctionFrameShown();
    public bool LootFrameShown() => Is(9);
    public bool ChatInputIsVisible() => Is(10);
    public bool GameMenuWindowShown() => Is(11);
    public bool MainHandTempEnchant() => Is(12);
    public bool Mounted() => Is(13);
}
