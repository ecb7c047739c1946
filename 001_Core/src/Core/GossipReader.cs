namespace Core;

/// <summary>The addon's report of the auction house posting.</summary>
public sealed class GossipReader
{
    private int auction;

    public bool AuctionSelling() => auction == 1;
    public bool AuctionFinished() => auction == 2;

    public void Update(int[] data) => auction = data[AddonCells.GOSSIP];

    public void Reset() => auction = 0;
}
